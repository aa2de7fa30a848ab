/*
 * Converts names between bare and delimited forms with the current database's delimiters.
 */
using System.Linq;

namespace DataAccessLibrary.DataAccess
{
    public class NameCleaner
    {
        internal NameCleaner()
        {
        }

        public static NameCleaner Instance { get; } = new NameCleaner();

        /// <summary>
        /// The table name without delimiters and schema: "[dbo].[Orders]" gives "Orders".
        /// </summary>
        public string CleanTableName(string tableName)
        {
            string name = RemoveDelimiters(tableName);
            return name.Contains(".") ? name.Substring(name.LastIndexOf('.') + 1) : name;
        }

        /// <summary>
        /// Each dotted part delimited: "dbo.Orders" gives "[dbo].[Orders]".
        /// </summary>
        public string PatchNamePutDelimiters(string name)
        {
            // Existing delimiters are stripped first, so "[dbo].Orders" also gives
            // "[dbo].[Orders]" without doubled brackets.
            return string.Join(".", RemoveDelimiters(name).Split('.').Select(part => DataBase.Instance.BeginDelimiter + part + DataBase.Instance.EndDelimiter));
        }

        private static string RemoveDelimiters(string name)
        {
            string begin = DataBase.Instance.BeginDelimiter, end = DataBase.Instance.EndDelimiter;
            // string.Replace throws on an empty old value, so with no begin delimiter the name is
            // returned as it is.
            return begin == "" ? name : name.Replace(begin, "").Replace(end, "");
        }
    }
}
