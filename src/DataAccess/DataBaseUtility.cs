using System.Text.RegularExpressions;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// SQL fragments that differ between providers.
    /// </summary>
    public class DataBaseUtility
    {
        internal DataBaseUtility()
        {
        }

        public static DataBaseUtility Instance { get; } = new DataBaseUtility();

        /// <summary>
        /// The expression as text: "cast(x as varchar(8000))".
        /// </summary>
        public string ToChar(string expression)
        {
            return DataBase.Instance.ConvertNamesToUpperCase ? "to_char(" + expression + ")" : "cast(" + expression + " as varchar(8000))";
        }

        /// <summary>
        /// The select limited to its first rows: "SELECT TOP n ...", or ROWNUM for Oracle.
        /// </summary>
        public string GetTopSql(string select, int rows)
        {
            if (DataBase.Instance.ConvertNamesToUpperCase)
            {
                return "SELECT * FROM (" + select + ") WHERE ROWNUM <= " + rows;
            }
            return new Regex(@"^\s*select\s+", RegexOptions.IgnoreCase).Replace(select, "SELECT TOP " + rows + " ", 1);
        }
    }
}
