namespace DataAccessLibrary.DataAccess
{
    public class ValueUtility
    {
        internal ValueUtility()
        {
        }

        public static ValueUtility Instance { get; } = new ValueUtility();

        /// <summary>
        /// The value of the expression (or field) on the rows of the table the where selects.
        /// </summary>
        public object GetValueFromTable(string expressionOrField, string tableName, string where)
        {
            return ScalarUtility.Instance.GetScalar<object>("SELECT " + expressionOrField + " FROM " + tableName + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where));
        }

        /// <summary>
        /// SQL that copies a table, rows included, to a new one.
        /// </summary>
        public string GetCreateTableDuplicateSql(string sourceTable, string newTable)
        {
            return "SELECT * INTO " + newTable + " FROM " + sourceTable;
        }
    }
}
