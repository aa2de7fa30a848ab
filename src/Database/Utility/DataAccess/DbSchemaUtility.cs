/*
 * Backs up, restores, exports and imports the data of all tables. Backups are SQL copies named
 * with a "_BAK" suffix: BackupTables drops old copies and then duplicates every other table, and
 * RestoreTablesInternal empties the live tables and refills them from those copies.
 * SaveDbAsXmlInternal writes every table and its schema into one XML file. LoadDbFromXmlInternal
 * first takes a backup, then empties the tables and reloads them from such a file. Restore and
 * load both delete in SqlExportOrderDiscoverer's drop order and insert in reverse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class DbSchemaUtility
    {
        #region Constructor

        internal DbSchemaUtility()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        public static DbSchemaUtility Instance { get; } = new DbSchemaUtility();

        #endregion

        #region BackupTables

        public void BackupTables()
        {
            BackupTablesInternal();
        }

        internal void BackupTablesInternal()
        {
            try
            {
                List<WritableTuplet<string, string[]>> newTableNames;
                DbSchema.Instance.TablesInDatabase = null;
                newTableNames = DbSchema.Instance.GetTableNames();
                // The list is edited in place: existing "_BAK" tables are dropped and taken out of
                // it. RemoveBackupTableNames then also filters names ending in "_BAK" plus the end
                // delimiter, so copies are never copied again.
                DropBackupTables(newTableNames);
                bool backupPresent;
                newTableNames = RemoveBackupTableNames(newTableNames, out backupPresent);
                for (int i = 0; i <= newTableNames.Count - 1; i++)
                {
                    string backedUpName = newTableNames[i].Item1;
                    // For a table Orders the copy is Orders_BAK. Its SQL comes from ValueUtility
                    // and is run through SetUtility.
                    string newName = backedUpName + "_BAK";
                    string createTableBackup = ValueUtility.Instance.GetCreateTableDuplicateSql(backedUpName, newName);
                    SetUtility.Instance.SetData(createTableBackup);
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the loop is wrapped and rethrown, and any copies
                // already made stay in place.
                throw new ExceptionThrower().CreateException("Errore nella creazione del backup del Database", ex);
            }
        }

        #endregion

        #region DropBackupTables

        internal void DropBackupTables(List<WritableTuplet<string, string[]>> tables)
        {
            DropBackupTablesInternal(tables);
        }

        internal void DropBackupTablesInternal(List<WritableTuplet<string, string[]>> tables)
        {
            try
            {
                // Removing an item shifts the rest left, so the index and the count step back
                // together, and the element that moved into the slot is checked next. For [A,
                // A_BAK, B], A_BAK at index 1 is dropped, the index comes back to 1 after the
                // increment, and B is checked with a count of 2.
                int tablesCounter = tables.Count;
                int tablesIndex = 0;
                while (tablesIndex < tablesCounter)
                {
                    string tableName = tables[tablesIndex].Item1;

                    // Only names that end exactly in "_BAK" are matched here.
                    if (tableName.EndsWith("_BAK"))
                    {
                        SetUtility.Instance.SetData("DROP TABLE " + tableName);
                        tables.RemoveAt(tablesIndex);
                        tablesIndex--;
                        tablesCounter--;
                    }
                    tablesIndex++;
                }
            }
            catch (Exception ex)
            {
                throw new ExceptionThrower().CreateException("Errore nella rimozione delle tabelle di backup dal Database", ex);
            }
        }

        #endregion

        #region LoadDbFromXml

        internal void LoadDbFromXmlInternal(string fileName)
        {
            // The backup is taken first, so the data from before the import remains in the _BAK
            // copies.
            BackupTablesInternal();
            DataSet importSet = new DataSet("Data");
            // ReadSchema takes the table layouts from the schema written into the file.
            importSet.ReadXml(fileName, XmlReadMode.ReadSchema);
            var restoreOrder = RestoreOrder();
            bool backupPresent;
            restoreOrder = RemoveBackupTableNames(restoreOrder, out backupPresent);
            // Walks the drop order, so referencing tables are emptied first.
            for (int tableIndex = 0; tableIndex < restoreOrder.Count; tableIndex++)
            {
                SetUtility.Instance.SetData("DELETE FROM " + restoreOrder[tableIndex].Item1);
            }
            // The rows read are written back the other way round, each table under its name in the file.
            for (int tableIndex = restoreOrder.Count - 1; tableIndex >= 0; tableIndex--)
            {
                foreach (DataTable importTable in importSet.Tables)
                {
                    // Each imported table's name is given delimiters and compared with the end of
                    // the schema name, so a qualified schema name can still match.
                    if (restoreOrder[tableIndex].Item1.EndsWith(NameCleaner.Instance.PatchNamePutDelimiters(importTable.TableName)))
                    {
                        SaveUtility.Instance.SaveDataTable(importTable, importTable.TableName, false);
                    }
                }
            }
        }

        #endregion

        #region RemoveBackupTableNames

        /// <summary>
        /// Returns a new list and leaves the input unchanged. An empty input gives an empty list
        /// with backupPresent false.
        /// </summary>
        internal List<WritableTuplet<string, string[]>> RemoveBackupTableNames(List<WritableTuplet<string, string[]>> tableNames, out bool backupPresent)
        {
            var realTableNames = new List<WritableTuplet<string, string[]>>();
            backupPresent = false;
            for (int tableIndex = 0; tableIndex <= tableNames.Count - 1; tableIndex++)
            {
                string backupTableName = tableNames[tableIndex].Item1;
                // Tables whose names end in "_BAK", delimited or not, are left out, and
                // backupPresent records whether any were seen.
                if (!backupTableName.EndsWith("_BAK") && !backupTableName.EndsWith("_BAK" + DataBase.Instance.EndDelimiter))
                {
                    realTableNames.Add(tableNames[tableIndex]);
                }
                else
                {
                    backupPresent = true;
                }
            }
            return realTableNames;
        }

        #endregion

        #region RestoreOrder

        internal List<WritableTuplet<string, string[]>> RestoreOrder()
        {
            // The discoverer's result is copied into a new list, so callers' changes to it do not
            // reach the discoverer's own list.
            return new List<WritableTuplet<string, string[]>>(new SqlExportOrderDiscoverer().GetPatchedTableNamesInRightOrderForDrop());
        }

        #endregion

        #region RestoreTables

        /// <summary>
        /// Restore the tables from the backup version
        /// </summary>
        /// <param name="silent">Specify if call has to be silent or it has to raise exceptions in case of error.</param>
        internal void RestoreTablesInternal(bool silent)
        {
            try
            {
                var restoreOrder = RestoreOrder();
                bool backupPresent;
                restoreOrder = RemoveBackupTableNames(restoreOrder, out backupPresent);
                // When silent is set and no backup exists, the method returns without touching any
                // data. The error raised when silent is not set is thrown inside the try, so it
                // reaches the caller wrapped in the restore error.
                if (!backupPresent)
                {
                    if (!silent)
                    {
                        throw new ExceptionThrower().CreateException("Non esiste alcun backup delle tabelle da ripristinare");
                    }
                }
                else
                {
                    // Referencing tables are emptied first, and filled again last.
                    for (int tableIndex = 0; tableIndex < restoreOrder.Count; tableIndex++)
                    {
                        SetUtility.Instance.SetData("DELETE FROM " + restoreOrder[tableIndex].Item1);
                    }
                    // The rows are copied back from each backup the other way round.
                    for (int tableIndex = restoreOrder.Count - 1; tableIndex >= 0; tableIndex--)
                    {
                        // INSERT ... SELECT * relies on each copy having the same columns, in the
                        // same order, as its table.
                        SetUtility.Instance.SetData("INSERT INTO " + restoreOrder[tableIndex].Item1 + " SELECT * FROM " + NameCleaner.Instance.PatchNamePutDelimiters(restoreOrder[tableIndex].Item1 + "_BAK"));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ExceptionThrower().CreateException("Errore nel ripristino del Database", ex);
            }
        }

        #endregion

        #region SaveDbAsXml

        internal void SaveDbAsXmlInternal(string fileName)
        {
            try
            {
                // Backup copies are dropped first so they are not exported, and the table names
                // are then read again for the export.
                DropBackupTablesInternal(DbSchema.Instance.GetTableNames());
                DataSet exportSet = new DataSet("Data");
                List<WritableTuplet<string, string[]>> tableNames;
                tableNames = DbSchema.Instance.GetTableNames();

                for (int tableIndex = 0; tableIndex <= tableNames.Count - 1; tableIndex++)
                {
                    string tableName = tableNames[tableIndex].Item1;
                    DbDataReader reader = DataReaderUtility.Instance.GetDataReader("SELECT * FROM " + tableName);
                    exportSet.Load(reader, LoadOption.OverwriteChanges, new[] {
                        tableName
                    });
                    // The table just loaded is the last one in the set; it is given the database
                    // table name so that the import can match it back.
                    exportSet.Tables[exportSet.Tables.Count - 1].TableName = tableName;
                }

                // WriteSchema embeds the table layouts, which LoadDbFromXmlInternal reads back
                // with ReadSchema.
                exportSet.WriteXml(fileName, XmlWriteMode.WriteSchema);
            }
            catch (Exception ex)
            {
                throw new ExceptionThrower().CreateException("Errore nel salvataggio del Database", ex);
            }
        }

        #endregion

        #endregion
    }
}
