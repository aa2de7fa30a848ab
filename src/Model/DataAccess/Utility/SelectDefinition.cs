namespace DataAccessLibrary.Model.DataAccess.Utility
{
    /// <summary>
    /// A column value given as SQL to evaluate, a sub-select, rather than as a literal.
    /// </summary>
    public class SelectDefinition
    {
        public SelectDefinition(string selectSql)
        {
            SelectSql = selectSql;
        }

        public string SelectSql { get; }
    }
}
