/*
 * Two sort orders, with Ascending as the default value 0.
 */
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Database.DataTableViewEdit
{
    public enum SortDirection
    {

        Ascending,
        Descending
    }
}
