/*
 * Holds, for one database provider, the SQL text of the catalogue queries about tables,
 * constraints and keys. The text is set once through the constructor and afterwards only read
 * through get-only properties. The class neither runs the queries nor checks them.
 */
namespace DataAccessLibrary.Model.DataAccess.Utility
{
    /// <summary>
    /// One provider's catalogue queries about tables and constraints.
    /// </summary>
    public class SqlSelects
    {
        /// <summary>
        /// All twelve arguments are strings taken by position, and each is stored in the property
        /// of the same name, so two swapped arguments still compile and put each query in the
        /// other's property.
        /// </summary>
        public SqlSelects(string selectUniqueConstraintsByTableName, string selectTableReferencingGivenUniqueConstraintName, string selectAllTables,
            string selectTablesReferencedByTable, string selectForeignKeysReferencingTable, string selectConstraintColumnUsage,
            string selectTableHavingConstraint, string selectTableSchemaHavingConstraint, string selectTableNameHavingConstraint,
            string selectGetForeignKeys, string selectGetAssociatedPrimaryKeys, string selectConstraintColumnUsageWithData)
        {
            SelectUniqueConstraintsByTableName = selectUniqueConstraintsByTableName;
            SelectTableReferencingGivenUniqueConstraintName = selectTableReferencingGivenUniqueConstraintName;
            SelectAllTables = selectAllTables;
            SelectTablesReferencedByTable = selectTablesReferencedByTable;
            SelectForeignKeysReferencingTable = selectForeignKeysReferencingTable;
            SelectConstraintColumnUsage = selectConstraintColumnUsage;
            SelectTableHavingConstraint = selectTableHavingConstraint;
            SelectTableSchemaHavingConstraint = selectTableSchemaHavingConstraint;
            SelectTableNameHavingConstraint = selectTableNameHavingConstraint;
            SelectGetForeignKeys = selectGetForeignKeys;
            SelectGetAssociatedPrimaryKeys = selectGetAssociatedPrimaryKeys;
            SelectConstraintColumnUsageWithData = selectConstraintColumnUsageWithData;
        }

        /// <summary>
        /// Nothing here checks the values, so a null or empty query is stored as it is.
        /// </summary>
        public string SelectUniqueConstraintsByTableName { get; }

        public string SelectTableReferencingGivenUniqueConstraintName { get; }

        public string SelectAllTables { get; }

        public string SelectTablesReferencedByTable { get; }

        public string SelectForeignKeysReferencingTable { get; }

        public string SelectConstraintColumnUsage { get; }

        public string SelectTableHavingConstraint { get; }

        public string SelectTableSchemaHavingConstraint { get; }

        public string SelectTableNameHavingConstraint { get; }

        public string SelectGetForeignKeys { get; }

        public string SelectGetAssociatedPrimaryKeys { get; }

        public string SelectConstraintColumnUsageWithData { get; }
    }
}
