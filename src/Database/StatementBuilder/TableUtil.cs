using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Database.StatementBuilder;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Database.Visualization;

namespace DataAccessLibrary.Database.StatementBuilder
{
    /// <summary>
    /// Keyset-paging statements over a table. TableUtilInternal itself holds a TableUtil, so the
    /// internal engine is made on first use, not with this object.
    /// </summary>
    public class TableUtil
    {
        private TableUtilInternal tableUtilInternal;

        private TableUtilInternal Internal
        {
            get { return tableUtilInternal ?? (tableUtilInternal = new TableUtilInternal()); }
        }

        public string ArrangeKeyName(string key)
        {
            return Internal.ArrangeKeyNameInternal(key);
        }

        public DbParameter[] JoinParameters(DbParameter[] firstParameters, DbParameter[] secondParameters)
        {
            return Internal.JoinParametersInternal(firstParameters, secondParameters);
        }

        /// <summary>
        /// The delimited names, joined by ", "; null names are left out.
        /// </summary>
        public string MakeFieldListNoNull(List<string> fieldNames)
        {
            return string.Join(", ", (fieldNames ?? new List<string>()).Where(f => f != null));
        }

        /// <summary>
        /// The page's SELECT text, and its parameters.
        /// </summary>
        public string GetCommandTextAndParameters(out DbParameter[] parameters, MoveTo move, string impaginatedFieldList, string[] keyNames, Dictionary<string, AssociatedField> decodes, object[] minValues, object[] maxValues, int numberOfRows, string tableName, string condition)
        {
            Internal.GetCommandTextAndParametersInternal(move, impaginatedFieldList, keyNames, decodes, minValues, maxValues, numberOfRows, tableName, condition, out parameters, out string select);
            return select;
        }

        /// <summary>
        /// The page's command on an open connection of the current database; null when no
        /// statement could be built.
        /// </summary>
        public DbCommand GetCommand(MoveTo move, string impaginatedFieldList, string[] keyNames, Dictionary<string, AssociatedField> decodes, object[] minValues, object[] maxValues, int numberOfRows, string tableName, string condition)
        {
            string select = GetCommandTextAndParameters(out DbParameter[] parameters, move, impaginatedFieldList, keyNames, decodes, minValues, maxValues, numberOfRows, tableName, condition);
            if (string.IsNullOrEmpty(select))
            {
                return null;
            }
            DbCommand command = DataBase.Instance.OpenConnection().CreateCommand();
            command.CommandText = select;
            command.Parameters.AddRange((parameters ?? new DbParameter[0]).Where(p => p != null).ToArray());
            return command;
        }

        /// <summary>
        /// The table column behind a key: a decoded key's original field, else the key itself.
        /// </summary>
        public string GetOriginalFieldName(string keyName, Dictionary<string, AssociatedField> decodes)
        {
            return decodes != null && decodes.ContainsKey(keyName) && !string.IsNullOrEmpty(decodes[keyName].OriginalTableField)
                ? decodes[keyName].OriginalTableField : keyName;
        }

        public string MakeWhereStand(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object[] values)
        {
            return Internal.MakeWhereStandInternal(tableName, keyNames, decodes, level, values);
        }

        public string MakeWhereBw(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object[] values)
        {
            return Internal.MakeWhereBwInternal(tableName, keyNames, decodes, level, values);
        }

        public string MakeWhereFw(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object[] values)
        {
            return Internal.MakeWhereFwInternal(tableName, keyNames, decodes, level, values);
        }
    }
}
