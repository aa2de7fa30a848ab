/*
 * Runs DDL statements that create tables, primary keys and foreign keys. Each statement is
 * forwarded with the list of table names to an internal executor singleton; the class holds no
 * state of its own.
 */
using System.Collections.Generic;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Internals.Database.Ddl;

namespace DataAccessLibrary.Database.Ddl
{
    public class ExecuteUtility
    {
        /// <summary>
        /// The constructor is internal, so callers outside the assembly use the shared Instance.
        /// </summary>
        internal ExecuteUtility()
        {
        }

		public static ExecuteUtility Instance { get; } = new ExecuteUtility();

        public void ExecuteCreateForeignKey(List<string> databaseTableNames,
            string foreignKeyStatement)
        {
            ExecuteUtilityInternal.Instance.ExecuteCreateForeignKeyInternal(databaseTableNames, foreignKeyStatement);
        }

        public void ExecuteCreatePrimaryKey(List<string> databaseTableNames, string primaryKeyStatement)
        {
            ExecuteUtilityInternal.Instance.ExecuteCreatePrimaryKeyInternal(databaseTableNames, primaryKeyStatement);
        }

        public void ExecuteCreateTable(List<string> databaseTableNames,
            string createTableStatement)
        {
            ExecuteUtilityInternal.Instance.ExecuteCreateTableInternal(databaseTableNames, createTableStatement);
        }
    }
}
