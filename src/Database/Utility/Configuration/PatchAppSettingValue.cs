/*
 * Delegate type that takes one string value and returns a string.
 */
using System.Configuration;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Database.Utility.Configuration
{
	public delegate string PatchAppSettingValue(string value);

    

}
