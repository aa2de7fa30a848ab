/*
 * Answers schema questions about constraints and foreign keys, and supplies table orders for
 * export and drop, by running provider-specific SELECT texts or delegating to an internal
 * discoverer. The SELECT texts come from a dictionary keyed by provider name, picked with
 * DataBase.Instance.ProviderName on every call, so the current provider must have an entry. All
 * instances share that dictionary, since it belongs to the internal singleton.
 */
using System.Collections.Generic;
using System.Data;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Database.ForeignKeys;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.DataAccess;
using DataAccessLibrary.Model.DataAccess.Utility;
using CoreLibrary.Conversion;

namespace DataAccessLibrary.Database.ForeignKeys
{
    public class SqlExportOrderDiscoverer
    {
        internal SqlExportOrderDiscoverer()
        {
        }

        public Dictionary<string, SqlSelects> SqlSelects
        {
            get { return SqlExportOrderDiscovererInternal.Instance.SqlSelectsField; }
        }

		public static SqlExportOrderDiscoverer Instance { get; } = new SqlExportOrderDiscoverer();

		public string[] GetConstraintColumnUsage(string constraintName)
		{
			// The constraint name is a plain string, so it binds to the params object[] overload
			// of GetStringArrayFromSelect rather than the DbParameter one.
			return new SqlCommandCreator().GetStringArrayFromSelect(SqlSelects[DataBase.Instance.ProviderName].SelectConstraintColumnUsage, constraintName);
		}

		public DataTable GetForeignKeys(string tableName)
        {
            return SqlExportOrderDiscovererInternal.Instance.GetForeignKeysInternal(tableName);
        }

        public WritableTuplet<string, string>[] GetForeignKeysReferencingTable(string tableName)
        {
            return SqlExportOrderDiscovererInternal.Instance.GetForeignKeysReferencingTableInternal(tableName);
        }

        public WritableTuplet<string, string[]>[] GetPatchedTableNamesInRightOrderForDrop()
        {
            return SqlExportOrderDiscovererInternal.Instance.GetPatchedTableNamesInRightOrderForDropInternal();
        }

        /// <summary>
        /// The result is used directly as the table list by
        /// SqlCommandCreator.DoPrepareFileRunningCommandOnEveryTable when export order is
        /// requested.
        /// </summary>
        public WritableTuplet<string, string[]>[] GetPatchedTableNamesInRightOrderForExport()
        {
            return SqlExportOrderDiscovererInternal.Instance.GetPatchedTableNamesInRightOrderForExportInternal();
        }

        public string GetTableHavingConstraint(string constraintName)
        {
            // The scalar is read as object and converted to string by DbConvert; the three
            // constraint lookups differ only in the SELECT they run.
            return DbConvert.Instance.ToString(ScalarUtility.Instance.GetScalar<object>(SqlSelects[DataBase.Instance.ProviderName].SelectTableHavingConstraint,
                constraintName));
        }

        public string GetTableNameUsedByConstraint(string constraintName)
        {
            return DbConvert.Instance.ToString(ScalarUtility.Instance.GetScalar<object>(SqlSelects[DataBase.Instance.ProviderName].SelectTableNameHavingConstraint,
                constraintName));
        }

        public string GetTableSchemaUsedByConstraint(string constraintName)
        {
            return DbConvert.Instance.ToString(ScalarUtility.Instance.GetScalar<object>(SqlSelects[DataBase.Instance.ProviderName].SelectTableSchemaHavingConstraint,
                constraintName));
        }

        public WritableTuplet<string, string[]>[] GetTablesInRightOrderForDrop()
        {
            return SqlExportOrderDiscovererInternal.Instance.GetTablesInRightOrderForDropInternal();
        }

        public WritableTuplet<string, string[]>[] GetTablesInRightOrderForExport()
        {
            return SqlExportOrderDiscovererInternal.Instance.GetTablesInRightOrderForExportInternal();
        }
    }
}
