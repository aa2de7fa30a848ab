/*
 * Builds the TableMapping for a type and, through recursion, for the types it references. The
 * table name is chosen first and recorded in tables. PrimaryKeyProcessor then registers the
 * mapping, and ForeignKeysProcessor and PropertiesOrFieldProcessor fill its fields and may map
 * further types by calling back into this method. Finally the table is queued in tablesToCreate.
 * Because the mapping exists before the nested calls start, a type reached a second time returns
 * at once, which ends cycles.
 */
namespace DataAccessLibrary.Internals.Database.FromXml.TableMappings
{
    using global::DataAccessLibrary.Database.Batch;
    using static global::DataAccessLibrary.Database.FromXml.MergeTableFromObject;
    using global::DataAccessLibrary.Database.FromXml.MergeTableUtility;
    using global::DataAccessLibrary.Database.FromXml.TableMappings;
    using global::DataAccessLibrary.Database.FromXml.Utility;
    using global::DataAccessLibrary.Internals.Database.FromXml.MergeTableProcessing;
    using global::DataAccessLibrary.Model.Base.Tuples;
    using global::DataAccessLibrary.Model.Models.Attributes;
    using System;
    using System.Collections.Generic;
    using global::DataAccessLibrary.Utility.Base.StringHelpers;

    internal class TablesMappingsInitializer
    {
        public static TablesMappingsInitializer Instance { get; } = new TablesMappingsInitializer();

        /// <summary>
        /// Returns the table name, or null for a null type. For a type that is already mapped, the
        /// out key name is the key's field name from the mapping, while a fresh mapping yields the
        /// key's property name. Link types found along the way come back in arrayTypes.
        /// </summary>
        internal string InitializeTablesMappings(Type sourceType, out string primaryKeyPropertyName, bool doPopulateTablesToCreate, bool usePrefix, TableMappingsType tablesMappings, List<string> tables, InfoMessageEventHandler infoMessage, object sender, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, System.Data.DbType, int>>>> tablesToCreate, bool useProperties, out List<Type> arrayTypes)
        {
            arrayTypes = null;
            primaryKeyPropertyName = null;
            if (sourceType == null)
            {
                return null;
            }
            string sourceTypeName = sourceType.Name;
            if (tablesMappings.ContainsKey(sourceTypeName))
            {
                primaryKeyPropertyName = tablesMappings[sourceTypeName].FindFieldNameByPropertyName(tablesMappings[sourceTypeName].PrimaryKeyPropertyName);
                return tablesMappings[sourceTypeName].TableName;
            }
            string tableName;

            var tableNameAttribute = sourceType.GetCustomAttributes(typeof(TableNameAttribute), false);
            if (tableNameAttribute.Length > 0)
            {
                tableName = ((TableNameAttribute)tableNameAttribute[0]).TableName;
                // A name from the attribute that lacks its prefix gets one and is then patched.
                if (usePrefix && !tableName.StartsWith(NameSuggester.Instance.GetPrefix(tableName)))
                {
                    tableName = new BatchDataBaseUtility().GetPatchedIdentifier(NameSuggester.Instance.GetPrefix(tableName) + tableName, 0);
                }
            }
            else {
                // Without the attribute, the name comes from the type's name, with array types
                // patched by the helper.
                string trueName = new MergeTableFromObjectUtility().GetTrueNamePatchingArrayType(sourceType);
                tableName = new MergeTableFromObjectUtility().GetTableOrFieldNameWithEventualPrefix(usePrefix, trueName, trueName);
            }

            if (usePrefix)
            {
                // The first patch.Length characters are replaced by the prefix the helper returns
                // after looking at the names already in tables; the rest of the name is kept.
                string patch = new MergeTableFromObjectUtility().PatchPrefixPreventingDuplicates(tables, tableName);
                tableName = NameSuggester.Instance.RemoveNamesToExcludeToEnd(patch + tableName.Substring(patch.Length));
            }
            else
            {
                tableName = NameSuggester.Instance.RemoveNamesToExcludeToEnd(tableName);
            }
            // Recorded before the nested calls so that their prefix choices see this name.
            tables.Add(tableName);
            new MergeTableFromObjectUtility().RaiseInfoMessage(infoMessage, sender, "Processing table " + tableName + " associated to type " + sourceType.Name);
            // Must run before the foreign key step, because it creates and registers the mapping
            // that the nested calls and the lookups below read.
            primaryKeyPropertyName = new PrimaryKeyProcessor().ProcessPrimaryKey(usePrefix, MergeTableFromObjectInternal.Instance.StringSizeProperty, tablesMappings, sourceType, null, tableName, out string selectedPrimaryKeyFieldName, out bool tableNameExists, out List<WritableTuplet<string, string, System.Data.DbType, int>> thisTableMappingPropertyTableFields);
            // Foreign keys are processed before the properties step, so their columns enter the
            // shared field list first.
            new ForeignKeysProcessor().ProcessForeignKeysByCustomAttributes(sender, infoMessage, usePrefix, useProperties, thisTableMappingPropertyTableFields, tablesMappings, tables, ref tablesToCreate, sourceType, out List<Type> newArrayTypes);
            new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, newArrayTypes);
            // Keeps any key name already on the mapping and fills it only when it is missing.
            if (tablesMappings[sourceTypeName].PrimaryKeyPropertyName == null)
            {
                tablesMappings[sourceTypeName].PrimaryKeyPropertyName = primaryKeyPropertyName;
            }
            new PropertiesOrFieldProcessor().ProcessPropertiesOrFields(infoMessage, sender, usePrefix, useProperties, thisTableMappingPropertyTableFields, tablesMappings, ref tablesToCreate, tables, sourceType, sourceTypeName, tableName, selectedPrimaryKeyFieldName, tableNameExists, out List<Type> newArrayTypes2);
            new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, newArrayTypes2);
            // Entries are appended only after all nested calls finish, so a table mapped by a
            // nested call with this flag set is queued before this one. Each entry carries whether
            // the table already exists, the type name, the table name and the shared field list.
            if (doPopulateTablesToCreate)
            {
                if (tablesToCreate == null)
                {
                    tablesToCreate = new List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, System.Data.DbType, int>>>>();
                }
                tablesToCreate.Add(new WritableTuplet<bool, string, string, List<WritableTuplet<string, string, System.Data.DbType, int>>>(tableNameExists, sourceTypeName, tableName, thisTableMappingPropertyTableFields));
            }
            return tableName;
        }
    }
}
