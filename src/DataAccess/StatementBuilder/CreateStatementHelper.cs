using System.Linq;

namespace DataAccessLibrary.DataAccess.StatementBuilder
{
    public class CreateStatementHelper
    {
        /// <summary>
        /// "SELECT f1, f2 FROM t WHERE w1 = {0} AND w2 = {1}"; with no where fields the text ends
        /// in " WHERE ", for the caller to complete. An order by, when given, is not appended
        /// then.
        /// </summary>
        public string CreateSelectStatement(string tableName, string[] selectFields, string[] whereFields, string orderBy)
        {
            string select = "SELECT " + string.Join(", ", selectFields.Select(NameCleaner.Instance.PatchNamePutDelimiters)) + " FROM " + NameCleaner.Instance.PatchNamePutDelimiters(tableName) + " WHERE " +
                            string.Join(" AND ", (whereFields ?? new string[0]).Select((field, i) => NameCleaner.Instance.PatchNamePutDelimiters(field) + " = {" + i + "}"));
            return string.IsNullOrEmpty(orderBy) || whereFields == null || whereFields.Length == 0 ? select : select + " ORDER BY " + orderBy;
        }
    }
}
