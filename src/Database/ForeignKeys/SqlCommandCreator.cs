/*
 * Turns table mappings into an ordered SQL script that runs one command on every table, and wraps
 * internal helpers that build or read SELECT, INSERT and WHERE text.
 * DoPrepareFileRunningCommandOnEveryTable copies the mappings, climbs to a type that nothing
 * waiting still references (GetTopMapping, DiscoverIfIsPointed), and places tables through the
 * ProcessMapping methods, removing each placed type from the copy until it is empty.
 * CreateScriptFromTableNames formats one statement per table and collects the key values for its
 * placeholders into a shared list, which GenerateAndExecuteScript hands to the script runner. A
 * session-held stack of type names stops recursion from revisiting a type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.FromXml;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using CoreLibrary.Interfaces;
using DataAccessLibrary.Internals.Database.ForeignKeys;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.DataAccess;
using DataAccessLibrary.Model.EventArgs.Datadase;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.Database.Visualization;
using DataAccessLibrary.Utility.HelperClasses;
using DataAccessLibrary.Utility.Reflection;
using System.IO;
using System.Text;

namespace DataAccessLibrary.Database.ForeignKeys
{
    public class SqlCommandCreator
    {
        internal SqlCommandCreator()
        {
        }

		public static SqlCommandCreator Instance { get; } = new SqlCommandCreator();

        /// <summary>
        /// Created lazily per web session, this stack holds the names of types currently being
        /// placed, so that mutually referencing mappings do not recurse forever; because it sits in
        /// the session, every call made within that session shares it.
        /// </summary>
        private Stack<string> TypesInProcessing
        {
			get
			{
				if (HttpContext.Instance.Session["TypesInProcessing"] == null)
				{
					HttpContext.Instance.Session["TypesInProcessing"] = new Stack<string>();
				}
				return (Stack<string>) HttpContext.Instance.Session["TypesInProcessing"];
			}
        }

        /// <summary>
        /// The template gets the table name as {0} and the WHERE clause plus separator as {1};
        /// because the clause is a format argument, its own {n} placeholders come through
        /// untouched. A table with no matching mapping gets just the separator. With template
        /// "DELETE FROM {0}{1}", table Orders and one key Id=5, the output is "DELETE FROM Orders
        /// WHERE (Id={0})" followed by the separator, and 5 is appended to keyValues.
        /// </summary>
        public string CreateScriptFromTableNames(string template, string separator,
            TableMappingsType mappings, List<object> keyValues, params WritableTuplet<string, string[]>[] tables)
        {
            StringBuilder whole = new StringBuilder();
            separator = separator.Replace("\\", "\\\\");
            foreach (WritableTuplet<string, string[]> tableName in tables)
            {
                TableMapping mapping = FindMapping(mappings, tableName);
                // keyValues is shared across tables, so placeholder numbers keep rising: if the
                // first table used {0} and {1}, the next table starts at {2}.
                string whereClause = BuildWhere(separator, mapping, keyValues);
                whole.Append(String.Format(template, tableName.Item1, whereClause));
            }
            return whole.ToString();
        }

        public string DoPrepareFileRunningCommandOnEveryTable(string command, string fileName, bool useExportOrder,
            TableMappingsType mappings, List<object> keyValues)
        {
            // The table order comes from SqlExportOrderDiscoverer, in its export or drop variant,
            // and not from the mappings.
            WritableTuplet<string, string[]>[] returnValue = useExportOrder
                ? new SqlExportOrderDiscoverer().GetPatchedTableNamesInRightOrderForExport()
                : new SqlExportOrderDiscoverer().GetPatchedTableNamesInRightOrderForDrop();

            if (!String.IsNullOrEmpty(fileName))
            {
                // When a file is written, a fresh empty list collects the key values, so the
                // caller's keyValues stays unchanged in this branch.
                return GenerateSqlFileFromTableNames(command + " {0}{1}",
                    new BatchDataBaseUtility().LongSeparatorString, fileName,
                    mappings,
                    new List<object>(), returnValue);
            }
            return CreateScriptFromTableNames(command + " {0}{1}", new BatchDataBaseUtility().LongSeparatorString,
                mappings,
                keyValues, returnValue);
        }

        /// <summary>
        /// Gives the same kind of script as the overload above, but the table order is derived from
        /// the type mappings reachable from typeToDiscoverTables. The discovered order is reported
        /// through tableOrderDiscovered before the script is built.
        /// </summary>
        public string DoPrepareFileRunningCommandOnEveryTable(Type typeToDiscoverTables, List<string> namesToExcludeInPrefixes, string command, string fileName, bool useExportOrder,
            MergeTableFromObject.MappingEventHandler mergeTableFromObjectTablesCreated,
            MergeTableFromObject parMergeTableFromObject, EventHandler<TableOrderArgs> tableOrderDiscovered, out TableMapping firstMapping, List<object> keyValues, bool usePrefix, bool useProperties)
        {
            TableMapping mapping;
            List<WritableTuplet<string, string[]>> tables = new List<WritableTuplet<string, string[]>>();
            TableMappingsType mappings;

            // Without a supplied merge object, one is created and its statements are built for the
            // type, which fills TableMappings; either way, the start mapping is looked up by the
            // type's Name.
            if (parMergeTableFromObject == null)
            {
                parMergeTableFromObject =
                    new ImportExportUtility().CreateMergeTableFromObject(namesToExcludeInPrefixes, usePrefix, false, useProperties);
                parMergeTableFromObject.BuildStatementsForDatabase(mergeTableFromObjectTablesCreated, typeToDiscoverTables,
                    false);
                mappings = parMergeTableFromObject.TableMappings;
                mapping = mappings[typeToDiscoverTables.Name];
            }
            else
            {
                mappings = parMergeTableFromObject.TableMappings;
                mapping = mappings[typeToDiscoverTables.Name];
            }

            firstMapping = mapping;
            // The loop removes entries from this copy as tables are placed, leaving the merge
            // object's mappings intact for the event and the script.
            TableMappingsType mappingsToPlace = DuplicateTableMappings(mappings);
            // Each pass places the current mapping and whatever it reaches, then takes the first
            // remaining key and climbs from it to a mapping that no waiting type still points at;
            // the loop ends once every type has been removed from the copy.
            do
            {
                if (useExportOrder)
                {
                    ProcessTableMappingForExport(mapping, tables, mappingsToPlace, true);
                }
                else
                {
                    ProcessTableMapping(mapping, tables, mappingsToPlace, false);
                }

                string nextSourceTypeName;
                if (mappingsToPlace.Keys.Count > 0)
                {
                    IEnumerator keys=mappingsToPlace.Keys.GetEnumerator();
                    keys.MoveNext();
                    nextSourceTypeName = (string)keys.Current ?? "";
                    mapping = GetTopMapping(mappingsToPlace[nextSourceTypeName], mappingsToPlace, ref nextSourceTypeName,
                        tables);
                }
            } while (mappingsToPlace.Count != 0);

            if (tableOrderDiscovered != null)
            {
                // The sender passed is the Type object of this class, not an instance.
                tableOrderDiscovered(typeof (SqlCommandCreator), new TableOrderArgs(mappings, tables));
            }

            if (!String.IsNullOrEmpty(fileName))
            {
                return GenerateSqlFileFromTableNames(command + " {0}{1}",
                    new BatchDataBaseUtility().LongSeparatorString, fileName,
                    mappings,
                    keyValues, tables.ToArray());
            }
            return CreateScriptFromTableNames(command + " {0}{1}", new BatchDataBaseUtility().LongSeparatorString,
                mappings,
                keyValues, tables.ToArray());
        }

        /// <summary>
        /// The result is a new container with the same parent merge object, filled with the same
        /// key and mapping pairs, so entries can be removed from the copy while the source keeps
        /// them.
        /// </summary>
        public TableMappingsType DuplicateTableMappings(TableMappingsType tableMappingsType)
        {
            TableMappingsType returnValue =
                new TableMappingsType(tableMappingsType.ParentMergeTableFromObject);
            foreach (string key in tableMappingsType.Keys)
            {
                returnValue.Add(key, tableMappingsType[key]);
            }
            return returnValue;
        }

        public Hashtable ExtractUsedOldFieldValues(Hashtable oldFieldValues, bool useOptimisticLocking,
            string[] primaryKeys)
        {
            return SqlCommandCreatorInternal.Instance.ExtractUsedOldFieldValuesInternal(oldFieldValues,
                useOptimisticLocking, primaryKeys);
        }

        /// <summary>
        /// With useExportOrder null, command is used verbatim as the script and no key values are
        /// collected; otherwise the per-table script is generated first. Any failure is rethrown
        /// wrapped in an exception from ExceptionThrower.
        /// </summary>
        public void GenerateAndExecuteScript(WhatToDo whatToDo, Type sourceType, bool? useExportOrder, string fileName, string command,
            MergeTableFromObject.MappingEventHandler mergeTableFromObjectTablesCreated, MergeTableFromObject mergeTableFromObject,
            EventHandler<TableOrderArgs> tableOrderDiscovered, out TableMapping firstMapping,
            List<string> namesToExcludeInPrefixes)
        {
            try
            {
                string commandString = command;
                List<object> keyValues = new List<object>();
                if (useExportOrder != null)
                {
                    commandString = DoPrepareFileRunningCommandOnEveryTable(
                        sourceType, namesToExcludeInPrefixes, command, fileName, (bool) useExportOrder,
                        mergeTableFromObjectTablesCreated,
                        mergeTableFromObject, tableOrderDiscovered, out firstMapping, keyValues,
                        mergeTableFromObject?.UsePrefix ?? false, mergeTableFromObject?.UseProperties ?? false);
                }
                else
                {
                    firstMapping = null;
                    if (fileName != null)
                    {
                        // File.OpenWrite does not truncate, so the old file is deleted first;
                        // otherwise a shorter script would leave trailing bytes of the previous
                        // one.
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                        StreamWriter writer = new StreamWriter(File.OpenWrite(fileName));
                        writer.Write(commandString);
                        writer.Close();
                    }
                }

                BatchDataBaseUtility batchDataBaseUtility = new BatchDataBaseUtility();

                // The script runner gets no replace parts, and the key values collected while
                // building the WHERE clauses fill their {0}..{n} placeholders.
                batchDataBaseUtility.ExecuteScriptStepByStep(whatToDo,  DataBase.Instance.BeginDelimiter, DataBase.Instance.EndDelimiter, commandString,
                    new BatchDataBaseUtility().LongSeparatorString, new BatchDataBaseUtility().ShortSeparatorString, null,
                    keyValues.ToArray());
            }
            catch (Exception ex)
            {
                throw new ExceptionThrower().CreateException("Error in GenerateAndExecuteScript", ex);
            }
        }

        /// <summary>
        /// File.Create replaces any existing file, and the same script text is returned so the
        /// caller can also run it.
        /// </summary>
        public string GenerateSqlFileFromTableNames(string template, string separator, string fileName,
            TableMappingsType mappings, List<object> keyValues, params WritableTuplet<string, string[]>[] tables)
        {
            string whole = CreateScriptFromTableNames(template, separator, mappings, keyValues, tables);
            StreamWriter writer = new StreamWriter(File.Create(fileName));
            writer.Write(whole);
            writer.Close();
            return whole;
        }

        public string GetColumnContainingName(string tableName, string partName)
        {
            return SqlCommandCreatorInternal.Instance.GetColumnContainingNameInternal(tableName, partName);
        }


        public object[][] GetFieldArrayFromSelect(string sqlSelect, params DbParameter[] parameters)
        {
            return SqlCommandCreatorInternal.Instance.GetFieldArrayFromSelectInternal(sqlSelect, parameters);
        }

        public object[][] GetFieldArrayFromSelect(string sqlSelect, params object[] parameterValues)
        {
            return SqlCommandCreatorInternal.Instance.GetFieldArrayFromSelectInternal(ref sqlSelect, parameterValues);
        }

        public void GetInsertValues(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, Dictionary<string, string> valueGenerator,
            Dictionary<string, AssociatedField> decodes)
        {
            SqlCommandCreatorInternal.Instance.GetInsertValuesInternal(fieldValues, ref sql, ref parameters,
                valueGenerator, decodes);
        }

        /// <summary>
        /// sql must be non-null on entry, but its value is then replaced by the generated row
        /// select, not extended.
        /// </summary>
        public void GetSqlRowSelect(string tableName, ref string sql, params DbParameter[] parameters)
        {
            if (sql == null) throw new ArgumentNullException("sql");
            sql = SqlCommandCreatorInternal.Instance.GetSqlRowSelectInternal(tableName, parameters);
        }

        public string[] GetStringArrayFromSelect(string sqlSelect, params DbParameter[] parameters)
        {
            return SqlCommandCreatorInternal.Instance.GetStringArrayFromSelectInternal(sqlSelect, parameters);
        }

        public string[] GetStringArrayFromSelect(string sqlSelect, params object[] parameterValues)
        {
            return SqlCommandCreatorInternal.Instance.GetStringArrayFromSelectInternal(ref sqlSelect, parameterValues);
        }

        /// <summary>
        /// Climbs from targetTableTypeName to a type that references it through a still-open
        /// reference, repeating until none is found, and returns that type's mapping; the final
        /// name is written back through the ref parameter. If A is referenced by B and B by C,
        /// starting at A returns C's mapping. With A and B referencing each other, the climb goes
        /// A, B, A and stops because A was already seen, so A's original mapping comes back.
        /// </summary>
        public TableMapping GetTopMapping(TableMapping mapping, TableMappingsType mappings,
            ref string targetTableTypeName, List<WritableTuplet<string, string[]>> tables)
        {
            bool doMore;
            string initialTargetTableTypeName = targetTableTypeName;
            // Tables that point at each other stop the climb at the first name seen again.
            var visited = new HashSet<string> { targetTableTypeName };
            do
            {
                doMore = DiscoverIfIsPointed(mappings, ref targetTableTypeName, tables);
            } while (doMore && visited.Add(targetTableTypeName));
            if (initialTargetTableTypeName != targetTableTypeName)
            {
                if (mappings.ContainsKey(targetTableTypeName))
                {
                    mapping = mappings[targetTableTypeName];
                }
            }
            return mapping;
        }

        public string GetWhere(params DbParameter[] parameters)
        {
            return GetWhere(" AND ", parameters);
        }

        public string GetWhere(string @operator, params DbParameter[] parameters)
        {
            return SqlCommandCreatorInternal.Instance.GetWhereInternal(@operator, parameters);
        }

        /// <summary>
        /// Returns the separator alone when the mapping has no key values. For example, with two
        /// values already collected and keys Id and Code, it gives " WHERE (Id={2} AND Code={3})"
        /// followed by the separator; a key column named again starts another row's key, as in
        /// " WHERE (Id={0}) OR (Id={1})".
        /// </summary>
        private string BuildWhere(string separator, TableMapping mapping, List<object> keyValues)
        {
            string whereClause = separator;
            if (mapping != null && mapping.KeyValues.Count > 0)
            {
                string inWhere = "";
                // rowColumns holds the columns of the current row's key. Each placeholder number
                // is the count of values collected so far, which keeps numbers unique across all
                // tables in one script.
                var rowColumns = new List<string>();
                for (int i = 0; i < mapping.KeyValues.Count; i++)
                {
                    // Meeting a column that is already in this group closes the group and opens an
                    // OR group for the next row.
                    if (rowColumns.Contains(mapping.KeyValues[i].Item1))
                    {
                        inWhere += ") OR (";
                        rowColumns.Clear();
                    }
                    else if (i > 0)
                    {
                        inWhere += " AND ";
                    }
                    rowColumns.Add(mapping.KeyValues[i].Item1);
                    inWhere += mapping.KeyValues[i].Item1 + "={" + keyValues.Count + "}";
                    keyValues.Add(mapping.KeyValues[i].Item2);
                }
                // The separator stays at the end so each statement still ends with it.
                whereClause = " WHERE (" + inWhere + ")" + whereClause;
            }
            return whereClause;
        }

        /// <summary>
        /// Looks for another type with a foreign key to targetTableTypeName; on the first one found
        /// in key order, it moves targetTableTypeName to that type and returns true. A reference is
        /// ignored only when it is not many-to-many and the referenced table is already in tables.
        /// Self-references never count, since the type's own entry is skipped.
        /// </summary>
        private bool DiscoverIfIsPointed(TableMappingsType mappings, ref string targetTableTypeName,
            List<WritableTuplet<string, string[]>> tables)
        {
            bool doMore = false;
            foreach (string testTypeName in mappings.Keys)
            {
                if (testTypeName != targetTableTypeName)
                {
                    TableMapping testMapping = mappings[testTypeName];
                    foreach (ForeignKeyDefinition def in testMapping.ForeignKeys.Values)
                    {
                        if (def.TargetTableType.Name == targetTableTypeName)
                        {
                            bool found = false;
                            // The referenced table's name is looked up in the parent merge
                            // object's full mappings, which still hold types that were already
                            // removed from this copy.
                            for (int i = 0; i < tables.Count; i++)
                            {
                                if ((def.ManyToManyType == null) &&
                                    (tables[i].Item1 ==
                                     mappings.ParentMergeTableFromObject.TableMappings[def.TargetTableType.Name].TableName))
                                {
                                    found = true;
                                }
                            }
                            if (!found)
                            {
                                doMore = true;
                                targetTableTypeName = testTypeName;
                                break;
                            }
                        }
                    }
                    if (doMore)
                    {
                        break;
                    }
                }
            }
            return doMore;
        }

        /// <summary>
        /// Matches by table name, not type name, and gives null when no mapping has that table,
        /// which BuildWhere treats as no keys.
        /// </summary>
        private TableMapping FindMapping(TableMappingsType mappings, WritableTuplet<string, string[]> tableName)
        {
            TableMapping mapping = null;
            foreach (var testMapping in mappings.Values)
            {
                if (testMapping.TableName == tableName.Item1)
                {
                    mapping = testMapping;
                    break;
                }
            }
            return mapping;
        }

        /// <summary>
        /// Places one type: its table and primary keys are appended to tables only if the table
        /// exists in the schema. The type is removed from the remaining mappings either way, which
        /// is what lets the outer loop finish. A type already on the processing stack is skipped.
        /// </summary>
        private void ProcessMappingNoForeignKeys(TableMapping mapping, List<WritableTuplet<string, string[]>> tables,
            TableMappingsType tableMappingsType)
        {
            string sourceTypeName = mapping.SourceType.Name;
            if (TypesInProcessing.Contains(sourceTypeName))
            {
                return;
            }
            TypesInProcessing.Push(sourceTypeName);
            // The name leaves the stack whatever happens, or the session would skip its type.
            try
            {
                string tableName = mapping.TableName;
                if (SchemaUtility.Instance.CheckTableExistance(tableName))
                {
                    tables.Add(WritableTuplet<string, string[]>.Create(tableName, SchemaUtility.Instance.Metadata[tableName].
                        PrimaryKeys));
                }
                tableMappingsType.Remove(mapping.SourceType.Name);
            }
            finally
            {
                TypesInProcessing.Pop();
            }
        }

        /// <summary>
        /// Does not place this mapping itself; it recurses into each referenced type still waiting
        /// in tableMappingsType, skipping self-references and targets that were already placed.
        /// Keeping this type on the stack during the recursion stops a cycle from returning to it.
        /// </summary>
        private void ProcessMappingWithForeignKeys(TableMapping mapping, List<WritableTuplet<string, string[]>> tables,
            TableMappingsType tableMappingsType, bool useExportOrder)
        {
            string sourceTypeName = mapping.SourceType.Name;
            if (TypesInProcessing.Contains(sourceTypeName))
            {
                return;
            }
            TypesInProcessing.Push(sourceTypeName);
            try
            {
                foreach (ForeignKeyDefinition def in mapping.ForeignKeys.Values)
                {
                    string targetTableTypeName = def.TargetTableType.Name;
                    if (sourceTypeName == targetTableTypeName)
                    {
                        continue;
                    }
                    if (!tableMappingsType.ContainsKey(targetTableTypeName))
                    {
                        continue;
                    }
                    ProcessTableMapping(tableMappingsType[targetTableTypeName], tables, tableMappingsType, useExportOrder);
                }
            }
            finally
            {
                TypesInProcessing.Pop();
            }
        }

        /// <summary>
        /// Climbs to the topmost waiting referrer first, so the mapping actually placed may differ
        /// from the one passed in. Without foreign keys, only that table is placed. With them,
        /// export order places the table before its referenced types, and the other order places
        /// the referenced types first.
        /// </summary>
        private void ProcessTableMapping(TableMapping mapping, List<WritableTuplet<string, string[]>> tables,
            TableMappingsType allMappings, bool useExportOrder)
        {
            string sourceTypeName = mapping.SourceType.Name;
            mapping = GetTopMapping(mapping, allMappings, ref sourceTypeName, tables);
            if (mapping.ForeignKeys.Count == 0)
            {
                ProcessMappingNoForeignKeys(mapping, tables, allMappings);
                return;
            }
            if (useExportOrder)
            {
                ProcessMappingNoForeignKeys(mapping, tables, allMappings);
                ProcessMappingWithForeignKeys(mapping, tables, allMappings, true);
            }
            else
            {
                ProcessMappingWithForeignKeys(mapping, tables, allMappings, false);
                ProcessMappingNoForeignKeys(mapping, tables, allMappings);
            }
        }

        /// <summary>
        /// Unlike ProcessTableMapping, this always places the table before its referenced types,
        /// whatever its foreign key count.
        /// </summary>
        private void ProcessTableMappingForExport(TableMapping mapping, List<WritableTuplet<string, string[]>> tables,
            TableMappingsType tableMappingsType, bool useExportOrder)
        {
            string sourceTypeName = mapping.SourceType.Name;
            mapping = GetTopMapping(mapping, tableMappingsType, ref sourceTypeName, tables);
            ProcessMappingNoForeignKeys(mapping, tables, tableMappingsType);
            ProcessMappingWithForeignKeys(mapping, tables, tableMappingsType, useExportOrder);
        }
    }
}
