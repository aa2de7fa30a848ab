/*
 * Two sort directions; Ascending has value zero, so it is the default.
 */
namespace DataAccessLibrary.Model.Enums.Database
{
    public enum OrderType { Ascending, Descending };
}
