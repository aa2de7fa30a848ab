/*
 * Turns the ForeignKeyAttribute entries on a mapped type into foreign key definitions and foreign
 * key columns. For each attribute it resolves the target table and key property, and builds the
 * target's mapping through TablesMappingsInitializer when needed, so the two classes call into
 * each other until every referenced type is mapped. Array targets go through a link type, which is
 * collected in the arrayTypes output. The resulting columns are merged into the source type's
 * field list, skipping exact duplicates.
 */
namespace DataAccessLibrary.Internals.Database.FromXml.MergeTableProcessing
{
    using global::DataAccessLibrary.Database.Batch;
    using global::DataAccessLibrary.Database.FromXml.CodeGeneration;
    using static global::DataAccessLibrary.Database.FromXml.MergeTableFromObject;
    using global::DataAccessLibrary.Database.FromXml.MergeTableUtility;
    using global::DataAccessLibrary.Database.FromXml.TableMappings;
    using global::DataAccessLibrary.Database.FromXml.Utility;
    using global::DataAccessLibrary.Internals.Database.FromXml.TableMappings;
    using global::DataAccessLibrary.Utility.Base.StringHelpers;
    using global::DataAccessLibrary.Model.Base.Tuples;
    using global::DataAccessLibrary.Model.Models.Attributes;
    using System;
    using System.Collections.Generic;

    internal class ForeignKeysProcessor
    {
        /// <summary>
        /// Holds no state, so this shared instance and the fresh instances created by callers
        /// behave the same.
        /// </summary>
        public static ForeignKeysProcessor Instance { get; } = new ForeignKeysProcessor();

        /// <summary>
        /// Adds the field only when no entry matches it on all four parts: property name, field
        /// name, DbType and size. An entry with the same property name but a different size, for
        /// example, is still appended. The scan is linear over the list on every call.
        /// </summary>
        public void AddPropertyTableFieldIfNotPresent(List<WritableTuplet<string, string, System.Data.DbType, int>> thisTableMappingPropertyTableFields, WritableTuplet<string, string, System.Data.DbType, int> propertyTableField)
        {
            bool isNoNewItem = false;
            int i;
            for (i = 0; i < thisTableMappingPropertyTableFields.Count; i++)
            {
                if (propertyTableField.Item1 == thisTableMappingPropertyTableFields[i].Item1 && propertyTableField.Item2 == thisTableMappingPropertyTableFields[i].Item2 && propertyTableField.Item3 == thisTableMappingPropertyTableFields[i].Item3 && propertyTableField.Item4 == thisTableMappingPropertyTableFields[i].Item4)
                {
                    isNoNewItem = true;
                    break;
                }
            }
            if (!isNoNewItem)
            {
                thisTableMappingPropertyTableFields.Add(propertyTableField);
            }
        }

        /// <summary>
        /// Handles one ForeignKeyAttribute declared on sourceType and returns the foreign key
        /// columns it adds to sourceType's table, at most one entry. Link types created here, and
        /// those found by nested mapping, are returned through arrayTypes, which stays null when
        /// there are none. It also changes tablesMappings: target and link mappings may be created,
        /// an array property is registered on TypeHavingArray, and a foreign key definition is
        /// attached to the source or list-type mapping.
        /// </summary>
        public List<WritableTuplet<string, string, System.Data.DbType, int>> ProcessArrayByForeignKeyAttribute(InfoMessageEventHandler infoMessage, object sender, Type sourceType, bool usePrefix, bool useProperties, TableMappingsType tablesMappings, List<string> tables, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, System.Data.DbType, int>>>> tablesToCreate, ForeignKeyAttribute foreignKeyAttribute, out List<Type> arrayTypes)
        {
            arrayTypes = null;
            string arrayTypePropertyName = foreignKeyAttribute.ArrayTypePropertyName;
            List<WritableTuplet<string, string, System.Data.DbType, int>> thisTableMappingPropertyTableFields = new List<WritableTuplet<string, string, System.Data.DbType, int>>();
            string sourceTypeName = sourceType.Name;
            string targetSourceTableName = new MergeTableFromObjectUtility().GetTableName(tablesMappings, foreignKeyAttribute.TargetTableType, usePrefix);
            // An explicit TargetTable overrides the computed name for the constraint and for the
            // default source property name. The column name built in the last branch below still
            // uses the computed name.
            string targetTableName = foreignKeyAttribute.TargetTable != null ? foreignKeyAttribute.TargetTable : targetSourceTableName;
            // Without a name on the attribute, the source property name is built by the prefixing
            // helper from the target table name and the id suffix.
            string sourceTablePropertyName = foreignKeyAttribute.SourceTablePropertyName != null ? foreignKeyAttribute.SourceTablePropertyName : new MergeTableFromObjectUtility().GetTableOrFieldNameWithEventualPrefix(usePrefix, targetTableName, NameSuggester.Instance.IdSuffix);
            string targetTableTypePropertyName = foreignKeyAttribute.TargetTableTypePropertyName;
            // With no key property named on the attribute, an already mapped target supplies its
            // primary key property. Otherwise the target, or its element type for arrays, is
            // mapped now.
            if (targetTableTypePropertyName == null)
            {
                if (tablesMappings.ContainsKey(foreignKeyAttribute.TargetTableType.Name))
                {
                    targetTableTypePropertyName = tablesMappings[foreignKeyAttribute.TargetTableType.Name].PrimaryKeyPropertyName;
                }
                else
                {
                    Type targetType = foreignKeyAttribute.TargetTableType;
                    if (targetType.IsSubclassOf(typeof(Array)))
                    {
                        targetType = targetType.GetElementType();
                    }
                    // Recursive call into TablesMappingsInitializer. By this point sourceType's
                    // own mapping is already registered, so a target that refers back to
                    // sourceType returns early instead of looping. The returned value is a table
                    // name, and it is null only when the type handed in is null.
                    string newSelectedPrimaryKeyFieldName = new TablesMappingsInitializer().InitializeTablesMappings(new MergeTableFromObjectUtility().CheckIfTypeProcessed(tablesMappings, targetType), out string targetPrimaryKeyPropertyName, true, usePrefix, tablesMappings, tables, infoMessage, sender, ref tablesToCreate, useProperties, out List<Type> newArrayTypes);
                    new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, newArrayTypes);
                    string targetKeyPropertyName = null;
                    // The key property is taken from the target mapping when that call returned
                    // null, or when its out key name equals the mapped primary key property.
                    // Otherwise it stays null here and is settled further down.
                    if (newSelectedPrimaryKeyFieldName == null && targetType != null)
                    {
                        targetKeyPropertyName = tablesMappings[targetType.Name].PrimaryKeyPropertyName;
                    }
                    if (targetType != null && targetPrimaryKeyPropertyName == tablesMappings[targetType.Name].PrimaryKeyPropertyName)
                    {
                        targetKeyPropertyName = tablesMappings[targetType.Name].PrimaryKeyPropertyName;
                    }
                    targetTableTypePropertyName = targetKeyPropertyName;
                }
            }
            Type tableTypeType = foreignKeyAttribute.TargetTableType;
            bool isArray = false;
            // For an array target the rows live in a link type. That type is generated on first
            // use, which also yields the key property name, and is stored on the attribute object.
            // Either way the link type is reported through arrayTypes.
            if (foreignKeyAttribute.TargetTableType.IsSubclassOf(typeof(Array)))
            {
                isArray = true;
                if (foreignKeyAttribute.ManyToManyType == null)
                {
                    tableTypeType = global::DataAccessLibrary.Database.FromXml.CodeGeneration.CustomArrayTypeGenerator.Instance.CreateCustomTypeForArrayProcessing(useProperties, sourceType, foreignKeyAttribute, out targetTableTypePropertyName);
                    // Once ManyToManyType is set, the column-building block at the end is skipped
                    // for this attribute, because that block runs only while ManyToManyType is
                    // null.
                    foreignKeyAttribute.ManyToManyType = tableTypeType;
                    if (arrayTypes == null)
                    {
                        arrayTypes = new List<Type>();
                    }
                    arrayTypes.Add(tableTypeType);
                }
                else {
                    tableTypeType = foreignKeyAttribute.ManyToManyType;
                    if (arrayTypes == null)
                    {
                        arrayTypes = new List<Type>();
                    }
                    arrayTypes.Add(tableTypeType);
                }
            }
            // Maps the link type, or the plain target type when it is not an array. A type that is
            // already mapped returns at once with its table name.
            string tableTypePrimaryKeyFieldName = new TablesMappingsInitializer().InitializeTablesMappings(new MergeTableFromObjectUtility().CheckIfTypeProcessed(tablesMappings, tableTypeType), out string tableTypePrimaryKeyPropertyName, true, usePrefix, tablesMappings, tables, infoMessage, sender, ref tablesToCreate, useProperties, out List<Type> tableTypeArrayTypes);
            new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, tableTypeArrayTypes);
            // When that call returned null, a key property that is still missing is read from the
            // mapping: the third field for a link type, the primary key otherwise. When it
            // returned a name, the attribute's name wins over the key name reported by the call,
            // replacing any name set earlier by the generator or the lookup above.
            if (tableTypePrimaryKeyFieldName == null)
            {
                if (targetTableTypePropertyName == null)
                {
                    TableMapping targetTableMapping = tablesMappings[tableTypeType.Name];
                    targetTableTypePropertyName = isArray ?
                        targetTableMapping.PropertyTableFields[2].Item1 :
                        targetTableMapping.PrimaryKeyPropertyName;
                }
            }
            else
            {
                targetTableTypePropertyName = foreignKeyAttribute.TargetTableTypePropertyName != null ? foreignKeyAttribute.TargetTableTypePropertyName : tableTypePrimaryKeyPropertyName;
            }
            string typeHavingArrayTypeName = foreignKeyAttribute.TypeHavingArray.Name;
            TableMapping targetTableTypeMapping = tablesMappings[tableTypeType.Name];
            // Keyed by the array's type name, from which the link type's name follows. Throws if
            // TypeHavingArray is not mapped yet or if that name is already registered there.
            tablesMappings[typeHavingArrayTypeName].ArrayProperties.Add(foreignKeyAttribute.TargetTableType.Name, new WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>(arrayTypePropertyName, targetTableTypeMapping, null));

            // A plain target attaches the definition to sourceType's mapping with no link type. An
            // array target passes the link type as the fifth item and attaches the definition to
            // the mapping keyed by sourceType's list type name.
            if (!isArray)
            {
                MergeTableFromObjectInternal.Instance.AddForeignKeyDefinition(tablesMappings, new WritableTuplet<string, string, System.Type, string, System.Type>(targetTableName, sourceTablePropertyName, foreignKeyAttribute.TargetTableType, targetTableTypePropertyName, null), tablesMappings[sourceTypeName]);
            }
            else {
                MergeTableFromObjectInternal.Instance.AddForeignKeyDefinition(tablesMappings, new WritableTuplet<string, string, System.Type, string, System.Type>(targetTableName, sourceTablePropertyName, foreignKeyAttribute.TargetTableType, targetTableTypePropertyName, tableTypeType), tablesMappings[new MergeTableFromObjectUtility().GetListTypeName(sourceType)]);
            }

            // Builds the source column only for targets without a link type. The column name is
            // patched and then made unique against this call's list. DbType and size are copied
            // from the target's key field, so the column matches what it references.
            if (foreignKeyAttribute.ManyToManyType == null)
            {
                if (tablesMappings.ContainsKey(foreignKeyAttribute.TargetTableType.Name))
                {
                    string sourceFieldName = foreignKeyAttribute.TargetTableTypePropertyName;
                    // Without a name in the attribute, the target property found above names it.
                    if (sourceFieldName == null)
                    {
                        sourceFieldName = targetTableTypePropertyName;
                        sourceFieldName = new BatchDataBaseUtility().GetPatchedIdentifier(sourceFieldName, 0);
                        sourceFieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(thisTableMappingPropertyTableFields, sourceFieldName);
                        thisTableMappingPropertyTableFields.Add(new WritableTuplet<string, string, System.Data.DbType, int>(foreignKeyAttribute.SourceTypePropertyName, sourceFieldName, targetTableTypeMapping.FindFieldTypeByPropertyName(tablesMappings[foreignKeyAttribute.TargetTableType.Name].PrimaryKeyPropertyName), targetTableTypeMapping.FindFieldSizeByPropertyName(tablesMappings[foreignKeyAttribute.TargetTableType.Name].PrimaryKeyPropertyName)));
                    }
                    else {
                        sourceFieldName = new BatchDataBaseUtility().GetPatchedIdentifier(sourceFieldName, 0);
                        sourceFieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(thisTableMappingPropertyTableFields, sourceFieldName);
                        // Index 0 is where PrimaryKeyProcessor inserts the key field, so this
                        // branch also takes the type and size of the target's key column.
                        thisTableMappingPropertyTableFields.Add(new WritableTuplet<string, string, System.Data.DbType, int>(foreignKeyAttribute.SourceTypePropertyName, sourceFieldName, targetTableTypeMapping.FindFieldTypeByPropertyName(targetTableTypeMapping.PropertyTableFields[0].Item1), targetTableTypeMapping.FindFieldSizeByPropertyName(targetTableTypeMapping.PropertyTableFields[0].Item1)));
                    }
                }
                else
                {
                    // The target type is not mapped under its own name. The column name is
                    // therefore built by the prefixing helper from the computed target table name
                    // (not TargetTable) and the source property name.
                    string sourceFieldName = new MergeTableFromObjectUtility().GetTableOrFieldNameWithEventualPrefix(usePrefix, targetSourceTableName, sourceTablePropertyName);
                    sourceFieldName = new BatchDataBaseUtility().GetPatchedIdentifier(sourceFieldName, 0);
                    sourceFieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(thisTableMappingPropertyTableFields, sourceFieldName);
                    thisTableMappingPropertyTableFields.Add(new WritableTuplet<string, string, System.Data.DbType, int>(foreignKeyAttribute.SourceTypePropertyName, sourceFieldName, targetTableTypeMapping.FindFieldTypeByPropertyName(targetTableTypeMapping.PropertyTableFields[0].Item1), targetTableTypeMapping.FindFieldSizeByPropertyName(targetTableTypeMapping.PropertyTableFields[0].Item1)));
                }
            }

            return thisTableMappingPropertyTableFields;
        }

        /// <summary>
        /// Runs ProcessArrayByForeignKeyAttribute for each ForeignKeyAttribute declared directly on
        /// sourceType, without inherited ones, in the order of the returned array. Link types are
        /// merged into arrayTypes, which stays null when none are contributed, and columns are
        /// merged into the table's field list.
        /// </summary>
        public void ProcessForeignKeysByCustomAttributes(object sender, InfoMessageEventHandler infoMessage, bool usePrefix, bool useProperties, List<WritableTuplet<string, string, System.Data.DbType, int>> thisTableMappingPropertyTableFields, TableMappingsType tablesMappings, List<string> tables, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, System.Data.DbType, int>>>> tablesToCreate, Type sourceType, out List<Type> arrayTypes)

        {
            arrayTypes = null;

            object[] foreignKeyAttributeCollection = sourceType.GetCustomAttributes(typeof(ForeignKeyAttribute), false);
            for (int i = foreignKeyAttributeCollection.Length, j = 0; j < i; j++)
            {
                ForeignKeyAttribute foreignKeyAttribute = ((ForeignKeyAttribute)foreignKeyAttributeCollection[j]);
                List<WritableTuplet<string, string, System.Data.DbType, int>> fkFieldNames = ProcessArrayByForeignKeyAttribute(infoMessage, sender, sourceType, usePrefix, useProperties, tablesMappings, tables, ref tablesToCreate, foreignKeyAttribute, out List<Type> newArrayTypes);
                new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, newArrayTypes);
                if (fkFieldNames != null)
                {
                    foreach (WritableTuplet<string, string, System.Data.DbType, int> propertyTableField in fkFieldNames)
                    {
                        AddPropertyTableFieldIfNotPresent(thisTableMappingPropertyTableFields, propertyTableField);
                    }
                }
            }
        }
    }
}
