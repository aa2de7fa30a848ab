using System.Data;
using System.Data.Common;

namespace DataAccessLibrary.Model.Delegates.DataAccess
{
    /// <summary>
    /// Lets the caller change the values of a merged row before it is written.
    /// </summary>
    public delegate void ProcessDataRowBeforeSave(DataRow sourceRow, DbParameter[] fieldValues, string tableName, string[] primaryKeys);
}
