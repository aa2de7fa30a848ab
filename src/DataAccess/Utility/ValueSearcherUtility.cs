using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DataAccessLibrary.DataAccess.Utility
{
    public class ValueSearcherUtility
    {
        /// <summary>
        /// The values of the fields to read, of each row whose other columns hold the values
        /// given.
        /// </summary>
        public List<object[]> FindFieldValuesByOtherValues(string[] fieldsToRead, string tableName, Dictionary<string, object> otherValues)
        {
            string[] names = otherValues.Keys.ToArray();
            string sql = "SELECT " + string.Join(", ", fieldsToRead.Select(NameCleaner.Instance.PatchNamePutDelimiters)) + " FROM " + NameCleaner.Instance.PatchNamePutDelimiters(tableName) +
                         (names.Length == 0 ? "" : " WHERE " + string.Join(" AND ", names.Select((n, i) => otherValues[n] == null || otherValues[n] is DBNull ? NameCleaner.Instance.PatchNamePutDelimiters(n) + " IS NULL" : NameCleaner.Instance.PatchNamePutDelimiters(n) + " = {" + i + "}")));
            DataTable rows = DataTableUtility.Instance.GetDataTableFromSelect(sql, names.Select(n => otherValues[n]).ToArray());
            return rows.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
        }

        /// <summary>
        /// The greatest value of the field, as the field's type; null when the table is empty.
        /// </summary>
        public object GetMaxValue(string tableName, string fieldName, Type fieldType)
        {
            object max = ScalarUtility.Instance.GetScalar<object>("SELECT MAX(" + NameCleaner.Instance.PatchNamePutDelimiters(fieldName) + ") FROM " + NameCleaner.Instance.PatchNamePutDelimiters(tableName));
            return max == null || max is DBNull ? null : fieldType == typeof(Guid) || fieldType == null ? max : Convert.ChangeType(max, fieldType);
        }
    }
}
