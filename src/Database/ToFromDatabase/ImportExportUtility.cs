/*
 * Drives table work for a .NET type: creating tables from the type's mapping, importing an object
 * into them, deleting their rows, dropping them, and creating a database user from a script
 * template. CreateMergeTableFromObject configures a MergeTableFromObject and replaces the prefix
 * exclusion list on the shared NameSuggester. The other operations either take that mapper or
 * build one through it. Schema scripts go through SqlCommandCreator.GenerateAndExecuteScript, with
 * a fixed SQL verb for delete and drop. Any failure inside each try block is rethrown as a wrapped
 * exception that names the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.FromXml;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Internals.Model.Database;
using DataAccessLibrary.Model;
using DataAccessLibrary.Model.Base;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Delegates.Database;
using DataAccessLibrary.Model.EventArgs.Datadase;
using DataAccessLibrary.Utility.Base;
using DataAccessLibrary.Utility.Base.StringHelpers;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Database.ToFromDatabase
{
    public class ImportExportUtility
    {
        public static ImportExportUtility Instance { get; } = new ImportExportUtility();

        internal ImportExportUtility() { }

        /// <summary>
        /// The exclusion list lives on the NameSuggester singleton, not on the returned mapper.
        /// Each call therefore replaces the list that all later work reads. A null list makes
        /// AddRange throw after the list has already been cleared.
        /// </summary>
        public MergeTableFromObject CreateMergeTableFromObject(List<string> namesToExcludeInPrefixes, bool usePrefix, 
            bool createImmediatly, bool useProperties)
        {
            MergeTableFromObject mergeTableFromObject = new MergeTableFromObject();
            mergeTableFromObject.CreateImmediatly = createImmediatly;
            mergeTableFromObject.UseProperties = useProperties;
            mergeTableFromObject.UsePrefix = usePrefix;
            NameSuggester.Instance.NamesToExcludeInPrefixes.Clear();
            NameSuggester.Instance.NamesToExcludeInPrefixes.AddRange(namesToExcludeInPrefixes);
            return mergeTableFromObject;
        }

        public WritableTuplet<string, Type>[] CreateTables(string defaultFileName, Type sourceType, WhatToDo whatToDo, 
            MergeTableFromObject.MappingEventHandler mergeTableFromObjectTablesCreated, List<string> namesToExcludeInPrefixes,
            EventHandler<TableOrderArgs> tableOrderDiscovered
            , bool usePrefix, bool useProperties)
        {

            // Table creation passes false for createImmediatly, while CreateTablesAndImport passes
            // true.
            MergeTableFromObject mergeTableFromObject = CreateMergeTableFromObject(namesToExcludeInPrefixes,
                usePrefix,false, useProperties);

            return CreateTables(defaultFileName, sourceType, whatToDo, mergeTableFromObjectTablesCreated,
                mergeTableFromObject,tableOrderDiscovered);

            
        }

        public WritableTuplet<string, Type>[] CreateTables(string defaultFileName, Type sourceType, WhatToDo whatToDo,
            MergeTableFromObject.MappingEventHandler mergeTableFromObjectTablesCreated, MergeTableFromObject parMergeTableFromObject, EventHandler<TableOrderArgs> tableOrderDiscovered)
        {
            
            // The statements are taken as a string before the mapper's SQL buffer is cleared. The
            // buffer can then be reused, while the captured script is what gets executed.
            var sql = parMergeTableFromObject.BuildStatementsForDatabase(mergeTableFromObjectTablesCreated,
                sourceType,true);
            parMergeTableFromObject.ClearSqlBuffer();
            // The mapping is looked up by the type's short name, outside the try block, so a
            // failure here is not wrapped.
            var tableName = parMergeTableFromObject.TableMappings[sourceType.Name].TableName;
            try
            {
                // No type and no bool? value are passed here, because the generated statements are
                // supplied directly. The exclusion list is read back from the shared
                // NameSuggester.
                new SqlCommandCreator().GenerateAndExecuteScript(whatToDo,
                    null, default(bool?), defaultFileName, sql, mergeTableFromObjectTablesCreated,
                    parMergeTableFromObject, tableOrderDiscovered, out _,
                    NameSuggester.Instance.NamesToExcludeInPrefixes);
            }
            catch (Exception exc)
            {
                throw new ExceptionThrower().CreateException("Error in CreateTables", exc);
            }

         

            // Keys are read from the schema metadata after the script ran. A lookup failure here
            // propagates unwrapped.
            return GetTablePrimaryKeys(tableName);
        }

        public bool CreateTablesAndImport(string fileName, Type sourceType,
            InitializeLocalMergeTableFromObjectDelegate initializeLocalMergeTableFromObject,
            List<string> namesToExcludeInPrefixes, bool usePrefix, bool useProperties, out List<WritableTuplet<string, object>> ret)
        {
            MergeTableFromObject mergeTableFromObject = CreateMergeTableFromObject(namesToExcludeInPrefixes,
                usePrefix,true, useProperties);

            return CreateTablesAndImport(fileName, sourceType,
                initializeLocalMergeTableFromObject, mergeTableFromObject, out ret);
        }

        /// <summary>
        /// Returns true when nothing was imported, because no loader delegate was given or the
        /// loader returned null; ret is then null. Returns false after ProcessTableGivenNames has
        /// filled ret.
        /// </summary>
        public bool CreateTablesAndImport(string fileName, Type sourceType,
            InitializeLocalMergeTableFromObjectDelegate initializeLocalMergeTableFromObject,MergeTableFromObject parMergeTableFromObject, out List<WritableTuplet<string, object>> ret)
        {
            if (initializeLocalMergeTableFromObject == null)
            {
                ret = null;
                return true;
            }
            object sourceObject = initializeLocalMergeTableFromObject.Invoke(fileName, sourceType, parMergeTableFromObject);
            if (sourceObject == null)
            {
                ret = null;
                return true;
            }
            // CheckDone is reset before each import, so a mapper reused from an earlier run
            // processes the new object again.
            parMergeTableFromObject.CheckDone = false;

            ret = parMergeTableFromObject.ProcessTableGivenNames(sourceObject, sourceType, true);
            return false;
        }

        public void CreateUser(string fileName, WhatToDo whatToDo, string databaseNameToCreate, string user,
            string password)
        {
            try
            {
                string after;
                string before;
                List<WritableTuplet<string, string, bool>> replaceParts = new List<WritableTuplet<string, string, bool>>();
                // The template name and the credentials go to BuildCreateUserStatement, which also
                // receives the replaceParts list and the before and after text. That same list,
                // turned into an array, is passed on to the step-by-step execution.
                string createUserScript = new CreateUserUtility().BuildCreateUserStatement(replaceParts,"CreateUser.sql", user, password,
                    databaseNameToCreate, out before, out after);
                // Saved connections of the current session are closed before and after the script
                // runs.
                DataBase.Instance.CloseSavedConnections(DataBase.Instance.SessionId);
                new BatchDataBaseUtility().ExecuteScriptStepByStep(whatToDo, DataBase.Instance.BeginDelimiter, DataBase.Instance.EndDelimiter,
                    createUserScript,
                    before,
                    after, replaceParts.ToArray());

                // The script is saved only when a file name is given. The text comes from
                // BatchDataBaseUtility.GetCreatedScript, not from createUserScript.
                if (fileName != null)
                {
                    SaveScript(fileName);
                }
                DataBase.Instance.CloseSavedConnections(DataBase.Instance.SessionId);
            }
            catch (Exception exc)
            {
                throw new ExceptionThrower().CreateException("Error in CreateUser", exc);
            }
        }

        public void DeleteFromTables(string defaultFileName, Type sourceType, WhatToDo whatToDo,
            MergeTableFromObject.MappingEventHandler mergeTableFromObjectTablesCreated, MergeTableFromObject mergeTableFromObject,
            List<string> namesToExcludeInPrefixes, EventHandler<TableOrderArgs> tableOrderDiscovered)
        {
            try
            {
                // A stale script file is removed first, so the generated delete statements do not
                // mix with an older script.
                DeleteFileIfExixting(defaultFileName, whatToDo);
                new SqlCommandCreator().GenerateAndExecuteScript(whatToDo,
                    sourceType, true, defaultFileName, "delete from ", mergeTableFromObjectTablesCreated,
                    mergeTableFromObject, tableOrderDiscovered, out _, namesToExcludeInPrefixes);

            }
            catch (Exception exc)
            {
                throw new ExceptionThrower().CreateException("Error in DeleteFromTables", exc);
            }
        }

        public void DropTables(string defaultFileName, Type sourceType, WhatToDo whatToDo, 
            MergeTableFromObject mergeTableFromObject, List<string> namesToExcludeInPrefixes, EventHandler<TableOrderArgs> tableOrderDiscovered)
        {
            try
            {
                DeleteFileIfExixting(defaultFileName, whatToDo);
                // The drop runs without a mapping handler or a table-order handler.
                new SqlCommandCreator().GenerateAndExecuteScript(whatToDo,
                    sourceType, true, defaultFileName, "drop table", null, mergeTableFromObject, 
                    null, out _, namesToExcludeInPrefixes);
                // The cached schema is cleared only when the drop script ran without an exception.
                SchemaUtility.Instance.Clear();
                
            }
            catch (Exception exc)
            {
                throw new ExceptionThrower().CreateException("Error in DropTables", exc);
            }
        }

        /// <summary>
        /// Pairs each primary-key column name with its type from the cached metadata, in key order.
        /// For example, keys ["Id"] with Int32 give [("Id", typeof(int))]. A table with no keys
        /// gives an empty array.
        /// </summary>
        public WritableTuplet<string, Type>[] GetTablePrimaryKeys(string tableName)
        {
            var primaryKeys = SchemaUtility.Instance.Metadata[tableName].PrimaryKeys;
            WritableTuplet<string, Type>[] keyTypes = new WritableTuplet<string, Type>[primaryKeys.Length];
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                keyTypes[i] =
                    new WritableTuplet<string, Type>(primaryKeys[i], SchemaUtility.Instance.Metadata[tableName].FieldType[primaryKeys[i]]);
            }
            return keyTypes;
        }

        /// <summary>
        /// The file is deleted only when the CreateScript bit is set in whatToDo, whatever other
        /// flags are combined with it. Null or empty names are ignored.
        /// </summary>
        private void DeleteFileIfExixting(string defaultFileName, WhatToDo whatToDo)
        {
            //deletefile 
            if ((whatToDo & WhatToDo.CreateScript) == WhatToDo.CreateScript)
            {
                if (!string.IsNullOrEmpty(defaultFileName))
                {
                    if (File.Exists(defaultFileName)) File.Delete(defaultFileName);
                }
            }
        }

        private void SaveScript(string fileName)
        {
            // A name that is not rooted on this machine is taken as relative to the current
            // directory, so Out.sql becomes <current>/Out.sql.
            if (!Path.IsPathRooted(fileName)) fileName = Path.Combine(Environment.CurrentDirectory, fileName);
            // File.OpenWrite does not truncate an existing file, so the file is deleted first.
            // Otherwise a shorter script would leave old trailing bytes.
            if (File.Exists(fileName)) File.Delete(fileName);
            StreamWriter writer = new StreamWriter(File.OpenWrite(fileName));
            writer.Write(new BatchDataBaseUtility().GetCreatedScript());
            writer.Close();
        }
    }

}
