using System;
using System.Data;
using System.Data.Common;
using DataAccessLibrary.Database.Utility.DataAccess;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Writes the changed rows of a DataTable back to its table.
    /// </summary>
    public class SaveUtility
    {
        internal SaveUtility()
        {
        }

        public static SaveUtility Instance { get; } = new SaveUtility();

        /// <summary>
        /// Inserts, updates and deletes the changed rows and gives their number. With
        /// doResolveConflicts a row changed by someone else meanwhile is overwritten; otherwise
        /// that is a concurrency error.
        /// </summary>
        public int SaveDataTable(DataTable table, string tableName, bool doResolveConflicts)
        {
            string sql = "SELECT * FROM " + NameCleaner.Instance.PatchNamePutDelimiters(tableName);
            return ParameterUtility.Instance.Execute(sql, CommandType.Text, null, command =>
            {
                DbDataAdapter adapter = DataBase.Instance.Factory.CreateDataAdapter();
                adapter.SelectCommand = LoggerDbCommand.ForDataAdapter(command);
                DbCommandBuilder builder = DataBase.Instance.Factory.CreateCommandBuilder();
                builder.DataAdapter = adapter;
                builder.ConflictOption = doResolveConflicts ? ConflictOption.OverwriteChanges : ConflictOption.CompareAllSearchableValues;
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                return adapter.Update(table);
            });
        }
    }
}
