/*
 * Decides the primary key of a type's table and creates the type's TableMapping with that key as
 * its first field. The key's CLR type and size come from defaults, then a PrimaryKeyAttribute,
 * then the first primary key column of an existing table, each overriding the one before. Its name
 * comes from the attribute, else from that column, else from a generated name. The mapping is
 * registered before foreign keys and properties are processed, which is what lets the recursive
 * mapping of types that refer back to this one stop early.
 */
namespace DataAccessLibrary.Internals.Database.FromXml.MergeTableProcessing
{
    using global::DataAccessLibrary.Database.Batch;
    using global::DataAccessLibrary.Database.FromXml.TableMappings;
    using global::DataAccessLibrary.Database.FromXml.MergeTableUtility;
    using DataAccessLibrary.DataAccess.DataBaseSchema;
    using DataAccessLibrary.DataAccess.Utility;
    using global::DataAccessLibrary.Model.Base.Tuples;
    using global::DataAccessLibrary.Model.Models.Attributes;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using global::DataAccessLibrary.Utility.Base.StringHelpers;
    using global::DataAccessLibrary.Utility.Reflection;
    using Extenders.Base;

    internal class PrimaryKeyProcessor
    {
        public static PrimaryKeyProcessor Instance { get; } = new PrimaryKeyProcessor();

        /// <summary>
        /// Returns the key's property name. Through its outs it also gives the chosen existing key
        /// column (empty string when there is none), whether the table exists, and the new
        /// mapping's field list, which callers keep filling. The primaryKeyPropertyName argument is
        /// only a starting value, and the initializer passes null.
        /// </summary>
        internal string ProcessPrimaryKey(bool usePrefix, int stringSize, TableMappingsType tablesMappings, Type sourceType, string primaryKeyPropertyName, string tableName, out string selectedPrimaryKeyFieldName, out bool tableNameExists, out List<WritableTuplet<string, string, System.Data.DbType, int>> thisTableMappingPropertyTableFields)
        {
            selectedPrimaryKeyFieldName = "";
            // Defaults are an int key with size -1, the size used here for every key that is
            // neither string nor byte[].
            Type primaryKeyPropertyType = typeof(int);
            int primaryKeySize = -1;
            var primaryKeyAttribute = sourceType.GetCustomAttributes(typeof(PrimaryKeyAttribute), false);
            if (primaryKeyAttribute.Length > 0)
            {
                primaryKeyPropertyName = ((PrimaryKeyAttribute)primaryKeyAttribute[0]).PropertyName;
                // If reflection cannot find the named property, the attribute's name is still kept
                // but the type falls back to int. String and byte[] keys take the configured
                // string size.
                PropertyInfo primaryKeyPropertyInfo = ReflectionHelper.Instance.GetProperty(sourceType, typeof(object), primaryKeyPropertyName, new Type[0]);
                primaryKeyPropertyType = primaryKeyPropertyInfo == null ? typeof(int) : primaryKeyPropertyInfo.PropertyType;
                if (primaryKeyPropertyType == typeof(string) || primaryKeyPropertyType == typeof(byte[]))
                {
                    primaryKeySize = stringSize;
                }
                else {
                    primaryKeySize = -1;
                }
            }

            // For a table that already exists, the schema's first primary key column is reused as
            // the key field and decides the key's type and size.
            tableNameExists = SchemaUtility.Instance.CheckTableExistance(tableName);
            if (tableNameExists)
            {
                string[] primaryKeyNames = SchemaUtility.Instance.Metadata[tableName].PrimaryKeys;
                if (primaryKeyNames != null && primaryKeyNames.Length > 0)
                {
                    selectedPrimaryKeyFieldName = primaryKeyNames[0];
                    if (primaryKeyPropertyName == null)
                    {
                        // With no name from the attribute, the column name becomes the property
                        // name. A leading table prefix plus "_" is swapped for the type name plus
                        // "_", and the id suffix is normalized below.
                        primaryKeyPropertyName = selectedPrimaryKeyFieldName;
                        string tablePrefixWithSplitter = StringHelper.PrefixFromName(tableName, NameSuggester.Instance.PrefixLenght) + "_";
                        if (primaryKeyPropertyName.StartsWith(tablePrefixWithSplitter))
                        {
                            primaryKeyPropertyName = sourceType.Name + "_" + primaryKeyPropertyName.Substring(NameSuggester.Instance.PrefixLenght + 1);
                        }
                        if (primaryKeyPropertyName.EndsWith(NameSuggester.Instance.IdSuffix) && primaryKeyPropertyName.Length > NameSuggester.Instance.IdSuffix.Length)
                        {
                            // Cuts the suffix, and the separator before it if there is one, and
                            // rejoins with "_", keeping separators consistent.
                            string baseName = primaryKeyPropertyName.Substring(0, primaryKeyPropertyName.Length - NameSuggester.Instance.IdSuffix.Length);
                            // With a suffix written ID, "CustomerID" and "Customer.ID" both become
                            // "Customer_ID". The length check above leaves a name that is only the
                            // suffix as it is, since its base would be empty.
                            primaryKeyPropertyName = (char.IsLetterOrDigit(baseName[baseName.Length - 1]) ? baseName : baseName.Substring(0, baseName.Length - 1)) + "_" + NameSuggester.Instance.IdSuffix;
                        }
                    }
                    primaryKeyPropertyType = SchemaUtility.Instance.Metadata[tableName].FieldType[selectedPrimaryKeyFieldName];
                    primaryKeySize = SchemaUtility.Instance.Metadata[tableName].ColumnSize[selectedPrimaryKeyFieldName];
                }
                else if (primaryKeyPropertyName == null)
                {
                    // An existing table without a primary key gets an int key named after the
                    // table.
                    primaryKeyPropertyName = tableName + "_" + NameSuggester.Instance.IdSuffix;
                    primaryKeyPropertyType = typeof(int);
                    primaryKeySize = -1;
                }
            }
            if (primaryKeyPropertyName == null)
            {
                // Neither the attribute nor the schema named the key, so the helper builds a name
                // and the key is an int.
                primaryKeyPropertyName = new MergeTableFromObjectUtility().BuildPrimaryKeyPropertyName(usePrefix, sourceType, tableName);
                primaryKeyPropertyType = typeof(int);
                primaryKeySize = -1;
            }
            // The mapping is registered under the type name before any foreign key or property is
            // processed, so a nested mapping of a type that points back here finds it.
            tablesMappings.Add(sourceType.Name, new TableMapping().CreateAndAdd(tablesMappings, sourceType, tableName, null, new WritableTuplet<string, string, Type, string, Type>[] { }));
            thisTableMappingPropertyTableFields = tablesMappings[sourceType.Name].PropertyTableFields;
            primaryKeyPropertyName = new MergeTableFromObjectUtility().ExcludeNamesInPrimaryKey(primaryKeyPropertyName);
            string tableOrFieldNameWithEventualPrefix = new MergeTableFromObjectUtility().GetTableOrFieldNameWithEventualPrefix(usePrefix, tableName, primaryKeyPropertyName);
            string primaryKeyFieldName = new BatchDataBaseUtility().GetPatchedIdentifier(tableOrFieldNameWithEventualPrefix, 0);
            primaryKeyFieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(thisTableMappingPropertyTableFields, primaryKeyFieldName);
            System.Data.DbType primaryKeyFieldType = DbTypeMapper.Instance.ToDbType(primaryKeyPropertyType);
            // The key field goes to index 0, where other code reads it; ForeignKeysProcessor, for
            // example, takes the key column type from PropertyTableFields[0]. Its field name is
            // the prefixed, patched property name made unique within the list.
            thisTableMappingPropertyTableFields.Insert(0, new WritableTuplet<string, string, System.Data.DbType, int>(primaryKeyPropertyName, primaryKeyFieldName, primaryKeyFieldType, primaryKeySize));
            tablesMappings[sourceType.Name].PrimaryKeyPropertyName = primaryKeyPropertyName;
            return primaryKeyPropertyName;
        }
    }
}
