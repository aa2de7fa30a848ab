namespace DataAccessLibrary.Model.Delegates.DataAccess
{
    /// <summary>
    /// Called after an insert, update or delete ("Insert", "Update", "Delete") on a logged table.
    /// </summary>
    public delegate void ProcessActionIfNeededDelegate(string action, string tableName);
}
