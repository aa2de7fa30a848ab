/*
 * Runs an endless synchronization loop that copies data from table files on disk into tables of
 * the target database. Each pass reads the app settings to find the table files, folders, schema
 * name and sleep time, then builds parallel lists in which position i ties a file, its target
 * table name and its per-table key, type and name arrays together. For each table, an empty query
 * on the target table gives the column layout, and the caller's ReadDataFromSourceDatabase
 * delegate fills that layout from the file. The result is diffed against the previous pass's
 * snapshot by primary key, and when SourceDatabaseTablesField is set the diff is merged into the
 * schema-qualified table. After every pass the snapshot rotates and the thread sleeps. Several
 * settings hold pipe-separated values that GetOtherFieldValues and GetCustomPrimaryKeys read by
 * fixed position.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Threading;
using System.Data.Common;
using System.Collections.Generic;
using System.Configuration;
using CoreLibrary.Conversion;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Delegates.DataAccess;
using DataAccessLibrary.Model.DataAccess.Utility;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.DataAccess.MergeUtility;
using DataAccessLibrary.Utility.Base.PropertyValues;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Internals.Database.Utility
{
    public class DatabaseSynchronizerInternal 
    {
        /// <summary>
        /// Owning synchronizer; its table lists and its ReadDataFromSourceDatabase delegate are
        /// read and filled by the loop below.
        /// </summary>
        internal DatabaseSynchronizer DatabaseSynchronizerField;
        internal List<DataTable> DiffSourceDatabaseTablesField;
        internal List<DataTable> OldSourceDatabaseTablesField;
        internal List<DataTable> SourceDatabaseTablesField;
        internal DatabaseSynchronizerInternal(DatabaseSynchronizer databaseSynchronizer)
        {
            DatabaseSynchronizerField = databaseSynchronizer;
        }

        /// <summary>
        /// Matches columns by position: column j of the read table is compared with
        /// fieldNames[i][j] from the schema. A column is renamed to the schema name only when the
        /// names differ and FixName of the read name equals the schema name, so other mismatches
        /// are left alone. fieldNames[i] needs at least as many entries as the table has columns,
        /// or the index throws.
        /// </summary>
        internal void ArrangeColumnNames(string[][] fieldNames, int i, DataTable dataTableFromSourceDatabase)
        {
            for (int j = 0; j < dataTableFromSourceDatabase.Columns.Count; j++)
            {
                if (fieldNames[i][j] != dataTableFromSourceDatabase.Columns[j].ColumnName && fieldNames[i][j] == new DatabaseSynchronizer().FixName(dataTableFromSourceDatabase.Columns[j].ColumnName))
                    dataTableFromSourceDatabase.Columns[j].ColumnName = fieldNames[i][j];
            }
        }

        /// <summary>
        /// Default schema used in qualified names; a SchemaName app setting replaces it on each
        /// pass.
        /// </summary>
        internal string SchemaNameField = "dbo";
        /// <summary>
        /// Milliseconds passed to Thread.Sleep between passes: 300000 ms is five minutes. A
        /// SleepTime app setting replaces it.
        /// </summary>
        internal int SleepTimeField = 300000;
        /// <summary>
        /// With delimiters [ and ], schema dbo and table Orders, the result is [dbo].[Orders].
        /// </summary>
        internal string ComposeTableName(string tableName)
        {
            return DataBase.Instance.BeginDelimiter + SchemaNameField + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter;
        }

        /// <summary>
        /// Never returns, so it blocks its calling thread for good. ignoreCounters is passed
        /// unchanged to every merge.
        /// </summary>
        internal void DoWorkInternal(int ignoreCounters)
        {
            while (true)
            {
                List<string> allDataTableFiles;
                List<string> tableNames;
                // Settings are read again on every pass, so changes to the table list, schema or
                // sleep time take effect on the next pass.
                InitializePaths(out allDataTableFiles, out tableNames);

                // These arrays are new each pass, so primaryKeys[i] starts null and the schema is
                // read again for every table.
                string[][] primaryKeys = new string[tableNames.Count][];
                Type[][] fieldTypes = new Type[tableNames.Count][];
                string[][] fieldNames = new string[tableNames.Count][];
                var originalTableNames = GetOriginalTableNames(allDataTableFiles);

                for (int i = 0; i < tableNames.Count; i++)
                {
                    DataTable dataTableFromSourceDatabase; DataSet dataSetContainingColumnNames;
                    ReadAndArrangeTableFromSourceDatabase(allDataTableFiles, tableNames, primaryKeys, fieldTypes, fieldNames, originalTableNames, i, out dataSetContainingColumnNames, out dataTableFromSourceDatabase);

                    // The entry read back at index i on the next lines is this one only if the
                    // list held exactly i entries beforehand.
                    DatabaseSynchronizerField.SourceDatabaseTables.Add(dataTableFromSourceDatabase);

                    // Once a snapshot exists, only rows that differ from it by primary key are
                    // kept. On the first pass there is no snapshot, so the whole table counts as
                    // the diff.
                    if (DatabaseSynchronizerField.OldSourceDatabaseTables.Count > 0)
                        DatabaseSynchronizerField.DiffSourceDatabaseTables[i] = DataTableMergeHelper.Instance.GetDiffsTable(DatabaseSynchronizerField.SourceDatabaseTables[i], DatabaseSynchronizerField.OldSourceDatabaseTables[i], primaryKeys[i]);
                    else
                        DatabaseSynchronizerField.DiffSourceDatabaseTables.Add(DatabaseSynchronizerField.SourceDatabaseTables[i]);

                    List<WritableTuplet<string, object>> fieldNamesInsertValuesDefaults = GetOtherFieldValues(originalTableNames[i], tableNames[i]);

                    string[] primaryKeysReadFromInsertOtherFieldsDefaults = GetCustomPrimaryKeys(originalTableNames[i], tableNames[i]);

                    // merge
                    if (SourceDatabaseTablesField != null)
                    {
                        // The target name is built the same way ComposeTableName builds it. The
                        // row handler cleans parameters before each save, and the custom keys and
                        // default field values come from the table's app setting.
                        DataTableMergeHelper.Instance.MergeFromDataTable(DatabaseSynchronizerField.DiffSourceDatabaseTables[i], DataBase.Instance.BeginDelimiter + SchemaNameField + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + tableNames[i] + DataBase.Instance.EndDelimiter, SourceDatabaseTablesField[i].TableName, new ProcessDataRowBeforeSave(ProcessDataRowBeforeSaveHandler), primaryKeysReadFromInsertOtherFieldsDefaults, ignoreCounters, fieldNamesInsertValuesDefaults.ToArray());
                    }
                }

                // The current tables become the baseline for the next pass's diff.
                OldSourceDatabaseTablesField = SourceDatabaseTablesField;
                SourceDatabaseTablesField = null;
                // Forces a collection before the long sleep, so the tables dropped by this pass
                // are reclaimed.
                GC.Collect();

                Thread.Sleep(SleepTimeField);
            }
        }

        /// <summary>
        /// Returns null when no app setting key equals tableName. Otherwise it splits the setting
        /// at '|' and splits segment 5 at commas. For "p|a|b|c|d|Id,Code" the result is
        /// ["Id","Code"], and an empty segment 5 gives null. A value with fewer than six segments
        /// throws.
        /// </summary>
        internal string[] GetCustomPrimaryKeys(string originalTableName, string tableName)
        {
            bool containsKey = false;
            foreach (var key in ConfigurationManager.AppSettings.Keys)
            {
                if ((string)key == tableName)
                {
                    containsKey = true;
                    break;
                }
            }
            if (!containsKey)
                return null;
            var propertyValue = PropertyValueAsker.Items.GetPropertyValue(tableName).Split('|');
            string[] primaryKeys = null;
            if (propertyValue[5] != "")
                primaryKeys = DbConvert.Instance.ToString(propertyValue[5]).Split(',');
            return primaryKeys;
        }

        internal DataTable GetDataTableFromSourceDatabase(List<string> allDataTableFiles, List<string> tableNames, List<string> originalTableNames, int i, out DataSet dataSetContainingColumnNames, out string strTable, out string[] primaryKeysReadFromInsertOtherFieldsDefaults)
        {
            strTable = ComposeTableName(tableNames[i]);
            // The 0=1 filter returns no rows, only the target table's column layout, and that
            // layout becomes the shape the delegate fills.
            dataSetContainingColumnNames = DataSetUtility.Instance.GetDataSet("select * from " + strTable + " where 0=1");

            var fieldNamesInsertValuesDefaults = GetOtherFieldValues(originalTableNames[i], tableNames[i]);
            foreach (var fieldNameValue in fieldNamesInsertValuesDefaults)
            {
                // Columns that get a configured default value are dropped, so they are not
                // expected from the file. DataColumnCollection.Remove throws if the configured
                // field name is not a column.
                dataSetContainingColumnNames.Tables[0].Columns.Remove(fieldNameValue.Item1);
            }

            for (int iColumn = 0; iColumn < dataSetContainingColumnNames.Tables[0].Columns.Count; iColumn++)
            {
                // A MaxLength of -1 removes the length limit, so longer strings from the file do
                // not fail when loaded.
                dataSetContainingColumnNames.Tables[0].Columns[iColumn].MaxLength = -1;
            }

            // This check runs only after the schema query has already gone to the database.
            if (DatabaseSynchronizerField.ReadDataFromSourceDatabase == null)
            {
                throw new ExceptionThrower().CreateException("You must give a value for ReadDataFromSourceDatabase!");
            }

            DataTable sourceTable = DatabaseSynchronizerField.ReadDataFromSourceDatabase(allDataTableFiles[i], dataSetContainingColumnNames, DatabaseSynchronizerField);

            // required for catching inserted other fields default values.
            sourceTable.TableName = originalTableNames[i];

            primaryKeysReadFromInsertOtherFieldsDefaults = GetCustomPrimaryKeys(originalTableNames[i], tableNames[i]);
            return sourceTable;
        }

        /// <summary>
        /// Keeps the last path segment after '\\' and cuts it at the first '.'.
        /// "D:\\bak\\Orders.DB" gives "Orders", and "a.b.DB" gives "a". The result lines up with
        /// allDataTableFiles by index.
        /// </summary>
        internal List<string> GetOriginalTableNames(List<string> allDataTableFiles)
        {
            List<string> originalTableNames = new List<string>();
            for (int iBackup = 0; iBackup < allDataTableFiles.Count; iBackup++)
            {
                string[] pathParts = allDataTableFiles[iBackup].Split('\\');
                originalTableNames.Add(pathParts[pathParts.Length - 1].Split('.')[0]);
            }
            return originalTableNames;
        }

        /// <summary>
        /// Yields at most one entry, taken from the table's pipe-separated setting. Segment 2 is
        /// the field name, segment 4 the raw value and segment 3 the type name. For
        /// "p|x|Status|int32|5|" the result is ("Status", 5). An empty segment 2 or a missing
        /// setting gives an empty list.
        /// </summary>
        internal List<WritableTuplet<string, object>> GetOtherFieldValues(string originalTableName, string tableName)
        {
            var fieldNamesInsertValuesDefaults = new List<WritableTuplet<string, object>>();
            bool containsKey = false;
            for (int i = 0; i < ConfigurationManager.AppSettings.AllKeys.Length; i++)
            {
                if (ConfigurationManager.AppSettings.AllKeys[i] == tableName)
                {
                    containsKey = true;
                    break;
                }
            }
            if (containsKey)
            {
                var propertyValue = PropertyValueAsker.Items.GetPropertyValue(tableName).Split('|');
                if (propertyValue[2] != "")
                {
                    fieldNamesInsertValuesDefaults.Add(new WritableTuplet<string, object>(propertyValue[2], propertyValue[4]));
                    // The type name is matched without regard to case. "select" wraps the text as
                    // a SelectDefinition. An unknown type keeps the raw string.
                    switch (propertyValue[3].ToLower())
                    {
                        case "select":
                            fieldNamesInsertValuesDefaults.Last().Item2 = new SelectDefinition((string)fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "string":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToString(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "int64":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToInt64(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "int32":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToInt32(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "int16":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToInt16(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "single":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToSingle(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "double":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToDouble(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "bool":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToBoolean(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "decimal":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToDecimal(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        case "datetime":
                            fieldNamesInsertValuesDefaults.Last().Item2 = DbConvert.Instance.ToDateTime(fieldNamesInsertValuesDefaults.Last().Item2);
                            break;
                        default:
                            break;
                    }
                }
            }
            return fieldNamesInsertValuesDefaults;
        }

        /// <summary>
        /// Returns a map from setting key to the first pipe segment of its value, and fills two
        /// lists that line up by index: file paths and target table names.
        /// </summary>
        internal Dictionary<string, string> InitializePaths(out List<string> allDataTableFiles, out List<string> tableNames)
        {
            Dictionary<string, string> tableList = new Dictionary<string, string>();
            for (int i = 0; i < PropertyValueAsker.Items.AppSettingsCount; i++)
            {
                // The key UseWindowsFormsOnly is skipped. SleepTime must parse as an int, or
                // int.Parse throws. Keys that start with '_' and empty values are not treated as
                // tables.
                if (PropertyValueAsker.Items.GetKey(i) != "UseWindowsFormsOnly")
                {
                    if (ConfigurationManager.AppSettings.GetKey(i) == "SleepTime")
                    {
                        SleepTimeField = int.Parse(PropertyValueAsker.Items.GetPropertyValue(i));
                    }
                    else if (PropertyValueAsker.Items.GetKey(i) == "SchemaName")
                    {
                        SchemaNameField = PropertyValueAsker.Items.GetPropertyValue(i);
                    }
                    else if (PropertyValueAsker.Items.GetKey(i)[0] != '_' && PropertyValueAsker.Items.GetPropertyValue(i) != "")
                    {
                        string[] settingParts = PropertyValueAsker.Items.GetPropertyValue(i).Split('|');
                        string dbBackupPath = settingParts[0];
                        tableList.Add(ConfigurationManager.AppSettings.AllKeys[i], dbBackupPath);
                    }
                }
            }

            allDataTableFiles = new List<string>();
            tableNames = new List<string>();

            var dictionaryKeysEnumerator = tableList.Keys.GetEnumerator();
            for (int j = 0; j < tableList.Count; j++)
            {
                dictionaryKeysEnumerator.MoveNext();
                string dbName = dictionaryKeysEnumerator.Current ?? "";
                // A path longer than three characters that ends in ".DB" (in any case) is taken as
                // a single file, and the setting key is its table name. Any other path is taken as
                // a folder.
                if (tableList[dbName].Length > 3 && tableList[dbName].Substring(tableList[dbName].Length - 3).ToUpper() == ".DB")
                {
                    allDataTableFiles.Add(tableList[dbName]);
                    tableNames.Add(dbName);
                }
                else
                {
                    // get backup items in folder and add to allDataTableFiles
                    List<string> files = new List<string>(Directory.GetFiles(tableList[dbName], "*.DB"));
                    // remove files already added.
                    for (int k = 0; k < allDataTableFiles.Count; k++)
                    {
                        // Each path already collected removes at most one matching file from the
                        // folder list, so no file is added twice.
                        for (int l = 0; l < files.Count; l++)
                        {
                            if (allDataTableFiles[k] == files[l])
                            {
                                files.RemoveAt(l);
                                break;
                            }
                        }
                    }
                    // add files that don't exists in allDataTableFiles
                    allDataTableFiles.AddRange(files);

                    for (int k = 0; k < files.Count; k++)
                    {
                        var backupName = files[k].Split('\\');
                        // The table name is the file name minus its last three characters, passed
                        // through FixName. "Orders.DB" gives FixName("Orders").
                        var backupTableName = backupName[backupName.Length - 1].Substring(0, backupName[backupName.Length - 1].Length - 3);
                        tableNames.Add(new DatabaseSynchronizer().FixName(backupTableName));
                    }
                }
            }
            return tableList;
        }

        /// <summary>
        /// Strips NUL characters from string parameters before the save. Then, for each key column
        /// found in the row's table, a null or DBNull parameter is replaced by 0 for value-type
        /// columns and by "" otherwise. Parameters are indexed by the column's position, so
        /// fieldValues must follow the table's column order.
        /// </summary>
        internal void ProcessDataRowBeforeSaveHandler(DataRow sourceRow, DbParameter[] fieldValues, string tableName, string[] primaryKeys)
        {
            foreach (var fieldValue in fieldValues)
            {
                var str = DbConvert.Instance.ToString(fieldValue.Value);
                if ((fieldValue.DbType == DbType.String || fieldValue.DbType == DbType.StringFixedLength) && str != null)
                    fieldValue.Value = str.Replace("\0", "");
            }

            if (primaryKeys != null)
            {
                for (int iPrimaryKey = 0; iPrimaryKey < primaryKeys.Length; iPrimaryKey++)
                {
                    int primaryKeyColumnIndex = sourceRow.Table.Columns.IndexOf(primaryKeys[iPrimaryKey]);
                    if (primaryKeyColumnIndex >= 0)
                        if (fieldValues[primaryKeyColumnIndex].Value == null || fieldValues[primaryKeyColumnIndex].Value == DBNull.Value)
                        {
                            if (sourceRow.Table.Columns[primaryKeyColumnIndex].DataType.IsValueType)
                            {
                                fieldValues[primaryKeyColumnIndex].Value = 0;
                            }
                            else
                                fieldValues[primaryKeyColumnIndex].Value = "";
                        }
                }
            }
        }

        /// <summary>
        /// The schema is read only while primaryKeys[i] is null. Each pass passes fresh arrays, so
        /// in practice that is every pass.
        /// </summary>
        internal void ReadAndArrangeTableFromSourceDatabase(List<string> allDataTableFiles, List<string> tableNames, string[][] primaryKeys, Type[][] fieldTypes, string[][] fieldNames, List<string> originalTableNames, int i, out DataSet dataSetContainingColumnNames, out DataTable dataTableFromSourceDatabase)
        {
            string strTable;
            string[] primaryKeysReadFromInsertOtherFieldsDefaults;
            dataTableFromSourceDatabase = GetDataTableFromSourceDatabase(allDataTableFiles, tableNames, originalTableNames, i, out dataSetContainingColumnNames, out strTable, out primaryKeysReadFromInsertOtherFieldsDefaults);

            if (primaryKeys[i] == null)
            {
                int[] fieldSizes;
                bool[] allowNulls, identities;
                // Fills fieldNames[i], fieldTypes[i] and primaryKeys[i] from the target table, so
                // ArrangeColumnNames can compare against them.
                SchemaUtility.Instance.GetSchema(strTable, out fieldNames[i], out fieldTypes[i], out primaryKeys[i], out fieldSizes, out primaryKeysReadFromInsertOtherFieldsDefaults, out allowNulls, out identities);

                ArrangeColumnNames(fieldNames, i, dataTableFromSourceDatabase);

                List<string> primaryKeysList = new List<string>();
                // Schema keys are stored in their FixName form and kept only if the read table has
                // a column by that name. With keys [Id, Code] and only FixName("Id") present, one
                // key is kept.
                for (int k = 0; k < primaryKeys[i].Length; k++)
                {
                    string fixedKeyName = new DatabaseSynchronizer().FixName(primaryKeys[i][k]);
                    if (dataTableFromSourceDatabase.Columns.Contains(fixedKeyName))
                        primaryKeysList.Add(fixedKeyName);
                }
                primaryKeys[i] = primaryKeysList.ToArray();
            }
            else
            {
                // change column names which are changed due to beginDelimiter and endDelimiter
                ArrangeColumnNames(fieldNames, i, dataTableFromSourceDatabase);
            }
        }
    }
}
