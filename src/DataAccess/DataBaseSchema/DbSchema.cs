using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.DataAccess.DataBaseSchema
{
    /// <summary>
    /// The tables of the current database.
    /// </summary>
    public class DbSchema
    {
        internal DbSchema()
        {
        }

        public static DbSchema Instance { get; } = new DbSchema();

        /// <summary>
        /// The cached table list; setting it null makes the next call read it again.
        /// </summary>
        public List<WritableTuplet<string, string[]>> TablesInDatabase { get; set; }

        /// <summary>
        /// The base tables (TABLE_SCHEMA, TABLE_NAME), or null when the database cannot be read.
        /// </summary>
        public DataTable GetTables()
        {
            try
            {
                return DataTableUtility.Instance.GetDataTableFromSelect(
                    "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_SCHEMA, TABLE_NAME");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each table's name (schema.table outside dbo) with its primary key columns.
        /// </summary>
        public List<WritableTuplet<string, string[]>> GetTableNames()
        {
            if (TablesInDatabase == null)
            {
                DataTable tables = GetTables() ?? throw DataBase.Instance.DbError;
                TablesInDatabase = tables.Rows.Cast<DataRow>().Select(r =>
                {
                    string name = string.Equals((string)r[0], "dbo", StringComparison.OrdinalIgnoreCase) ? (string)r[1] : r[0] + "." + r[1];
                    return new WritableTuplet<string, string[]>(name, SchemaUtility.Instance.Metadata[name].PrimaryKeys);
                }).ToList();
            }
            return TablesInDatabase;
        }
    }
}
