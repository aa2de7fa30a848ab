/*
 * Builds the column and foreign-key mappings of a type so tables can be created from objects.
 * ProcessPropertiesOrFields walks the type's properties or fields, as chosen by useProperties, and
 * hands each member not yet mapped to ProcessPropertyOrField. A member whose type DbTypeMapper
 * recognises becomes a plain column. Any other member goes through
 * ProcessPropertyOrFieldIfComplex, which calls ObtainTargetTableNameBySourceType to locate or
 * build the referenced type's mapping and then records a foreign key on the source mapping. Every
 * method changes the shared tablesMappings and tablesToCreate, and returns the array types it
 * finds through out lists merged with AddArrayTypesToReturnCollectionOfArrayTypes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.FromXml.CodeGeneration;
using static DataAccessLibrary.Database.FromXml.MergeTableFromObject;
using DataAccessLibrary.Database.FromXml.MergeTableUtility;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.FromXml.Utility;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Internals.Database.FromXml.TableMappings;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Models.Attributes;
using DataAccessLibrary.Utility.HelperClasses;
using DataAccessLibrary.Utility.Reflection;


namespace DataAccessLibrary.Internals.Database.FromXml.MergeTableProcessing
{
    internal class PropertiesOrFieldProcessor
    {
        /// <summary>
        /// Shared instance; the class holds no state of its own, so one object can serve every
        /// caller.
        /// </summary>
        public static PropertiesOrFieldProcessor Instance { get; } = new PropertiesOrFieldProcessor();

        /// <summary>
        /// Resolves the table, primary-key property and key column that a complex member points to.
        /// Array members get a generated type and a foreign-key attribute; other members use or
        /// initialize the mapping of their own type. Returns the generated type, or null when none
        /// was generated.
        /// </summary>
        public Type ObtainTargetTableNameBySourceType(InfoMessageEventHandler infoMessage, object sender, bool usePrefix, bool useProperties, TableMappingsType tablesMappings, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, DbType, int>>>> tablesToCreate, List<string> tables, out string targetTableName, out string targetTablePrimaryKeyPropertyName, out string targetTablePrimaryKeyFieldName, out string propertyTypeName, Type sourceType, Type propertyType, string propertyName, out List<Type> arrayTypes)
        {
            string sourceTypeName = sourceType.Name;
            // propertyTypeName is overwritten below for arrays, so callers can compare it with
            // propertyType.Name to tell the array path from the plain one.
            propertyTypeName = propertyType.Name;
            string useTypeName;
            Type arrayTypeIfPicked = null;
            arrayTypes = null;

            
            // if it is an array type, check if it has already been encountered
            // or if it is a type to create a table with
            // and then set the foreignKey between the current type and the propertyType
            // process it by main type as an id
            if (propertyType.IsSubclassOf(typeof(Array)))
            {

                // The mapping key for an array member is this list type name, not
                // propertyType.Name.
                string arrayTypeName = new MergeTableFromObjectUtility().GetListTypeName(propertyType);
                propertyTypeName = arrayTypeName;

                // if it has not yet been processed
                // it must create a Table based on the Array Type
                if (!tablesMappings.ContainsKey(arrayTypeName))
                {

                    // The source type's mapping must already exist here, because its primary-key
                    // property name is read twice when building the attribute.
                    ForeignKeyAttribute foreignKeyAttribute = new ForeignKeyAttribute(arrayTypeName, tablesMappings[sourceTypeName].PrimaryKeyPropertyName, propertyType, tablesMappings[sourceTypeName].PrimaryKeyPropertyName, null, null);


                    string arrayTypeTargetPropertyName;

                    
                    // ocorre passar aqui apenas arrays!!
                    arrayTypeIfPicked = new global::DataAccessLibrary.Database.FromXml.CodeGeneration.CustomArrayTypeGenerator().CreateCustomTypeForArrayProcessing(useProperties, sourceType, foreignKeyAttribute, out arrayTypeTargetPropertyName);
                    // The generated type serves as the many-to-many type, and the out property
                    // name from the generator becomes the attribute's target property.
                    foreignKeyAttribute.ManyToManyType = arrayTypeIfPicked;
                    foreignKeyAttribute.ArrayTypePropertyName = propertyName;
                    foreignKeyAttribute.TargetTableTypePropertyName = arrayTypeTargetPropertyName;
                    foreignKeyAttribute.TypeHavingArray = sourceType;
                    List<Type> arrayTypesFromForeignKey;
                    // Processing the array through the attribute can add mappings and tables to
                    // create, and can report further array types.
                    new ForeignKeysProcessor().ProcessArrayByForeignKeyAttribute(
                    infoMessage, sender, propertyType, usePrefix, useProperties, tablesMappings, tables,
                    ref tablesToCreate, foreignKeyAttribute, out arrayTypesFromForeignKey);

                    // A null result is replaced by an empty list so the generated type can still
                    // be appended and returned.
                    if (arrayTypesFromForeignKey == null)
                        arrayTypesFromForeignKey = new List<Type>();

                    arrayTypesFromForeignKey.Add(arrayTypeIfPicked);
                    new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypesFromForeignKey); 
                }
                else
                {
                    // it may have been processed before, we return null to signal it has been processed
                    arrayTypes = null;
                }


                // From here on the mapping for arrayTypeName is indexed directly, so it must be
                // present whether it existed before or was produced by the foreign-key processing
                // above.
                useTypeName = arrayTypeName;

                // For array mappings the key property is taken from the second entry of
                // PropertyTableFields, not from PrimaryKeyPropertyName, so that mapping needs at
                // least two entries.
                targetTablePrimaryKeyPropertyName = tablesMappings[useTypeName].PropertyTableFields[1].Item1;
                targetTablePrimaryKeyFieldName = tablesMappings[useTypeName].FindFieldNameByPropertyName(targetTablePrimaryKeyPropertyName);
                targetTableName = tablesMappings[useTypeName].TableName;

            }
            else
            {

                // Non-array members never report array types unless initialization below adds
                // some.
                arrayTypes = null;

                useTypeName = propertyType.Name;

                // it has been processed
                Type processedType = new MergeTableFromObjectUtility()
                        .CheckIfTypeProcessed(tablesMappings, propertyType);
                // When CheckIfTypeProcessed returns a type, that type's mappings are initialized,
                // which yields the table name and key property and may register more tables and
                // array types.
                if (processedType != null)
                {


                    List<Type> arrayTypesAdded;
                    targetTableName = new TablesMappingsInitializer().InitializeTablesMappings(processedType, out targetTablePrimaryKeyPropertyName, true,
                        usePrefix, tablesMappings, tables, infoMessage, sender, ref tablesToCreate, useProperties, out arrayTypesAdded);

                    new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypesAdded);

                    // The key column is looked up in the mapping of the returned type, which may
                    // differ from propertyType.
                    targetTablePrimaryKeyFieldName = tablesMappings[processedType.Name].FindFieldNameByPropertyName(targetTablePrimaryKeyPropertyName);
                }
                else
                {

                    // Otherwise the mapping for propertyType.Name must already exist, and its
                    // stored table name and primary key are used unchanged.
                    targetTableName = tablesMappings[propertyType.Name].TableName;
                    targetTablePrimaryKeyPropertyName = tablesMappings[propertyType.Name].PrimaryKeyPropertyName;

                    targetTablePrimaryKeyFieldName = tablesMappings[useTypeName].FindFieldNameByPropertyName(targetTablePrimaryKeyPropertyName);
                }
            }

            // Non-null only on the array path when the mapping had to be created during this call.
            return arrayTypeIfPicked;
        }

        /// <summary>
        /// Adds a column mapping for each property or field of sourceType that
        /// thisTableMappingPropertyTableFields does not yet name, and collects all array types
        /// found along the way into arrayTypes.
        /// </summary>
        public void ProcessPropertiesOrFields(InfoMessageEventHandler infoMessage, object sender, bool usePrefix, bool useProperties,
        List<WritableTuplet<string, string, DbType, int>> thisTableMappingPropertyTableFields, TableMappingsType tableMappings,
        ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, DbType, int>>>> tablesToCreate, List<string> tables,
        Type sourceType, string sourceTypeName, string tableName, string selectedPrimaryKeyFieldName,
        bool tableNameExists, out List<Type> arrayTypes)
        {
            // Stays null when no member reports an array type.
            arrayTypes = null;
            if (useProperties)
            {
                // add properties and subProperties
                foreach (PropertyInfo memberInfo in ReflectionHelper.Instance.GetAllProperties(sourceType, true, true, true, true))
                {
                    MemberInfo memberOrFieldInfo = memberInfo;

                    string propertyName = memberInfo.Name;
                    Type propertyType = memberInfo.PropertyType;

                    // Members already listed by property name are skipped, so running this again
                    // on the same mapping adds no duplicates.
                    if (!new MergeTableFromObjectUtility().FindPropertyByName(
                        thisTableMappingPropertyTableFields, propertyName))
                    {
                        List<Type> arrayTypessAdded;
                        // processa as properties
                        ProcessPropertyOrField(sourceType, sourceTypeName, tableName, selectedPrimaryKeyFieldName,
                            tableNameExists, thisTableMappingPropertyTableFields, memberOrFieldInfo, propertyName,
                            memberInfo.PropertyType, tableMappings, usePrefix, true, sender, ref tablesToCreate, infoMessage,
                                tables, out arrayTypessAdded);

                        // Each member's array types are merged into the single list returned to
                        // the caller.
                        new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypessAdded); 
                    }
                }
            }
            else
            {
                // add properties and subProperties
                foreach (FieldInfo memberInfo in ReflectionHelper.Instance.GetAllFields(sourceType, true, true, true, true))
                {
                    // Same steps as the property loop, but reading FieldType and passing false as
                    // useProperties.
                    MemberInfo memberOrFieldInfo = memberInfo;

                    string propertyName = memberInfo.Name;
                    Type propertyType = memberInfo.FieldType;

                    if (!new MergeTableFromObjectUtility().FindPropertyByName(
                        thisTableMappingPropertyTableFields, propertyName))
                    {
                        List<Type> arrayTypessAdded;

                        // processa os campos
                        ProcessPropertyOrField(sourceType, sourceTypeName, tableName, selectedPrimaryKeyFieldName,
                            tableNameExists, thisTableMappingPropertyTableFields, memberOrFieldInfo, propertyName,
                            memberInfo.FieldType, tableMappings, usePrefix, false, sender, ref tablesToCreate, infoMessage, tables, out arrayTypessAdded);
                        // Field results are merged the same way as property results.
                        new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypessAdded);

                    }
                }
            }
        }

        /// <summary>
        /// Maps one member to a column of sourceType's mapping. A complex member is first resolved
        /// to the key it references; a primitive member gets a column name, with a table-name
        /// prefix when usePrefix is set. The column is then added, de-duplicated, or an existing
        /// entry is renamed, and the member may become the primary key.
        /// </summary>
        public void ProcessPropertyOrField(Type sourceType, string sourceTypeName, String tableName,
        string selectedPrimaryKeyFieldName, bool tableNameExists, List<WritableTuplet<string, string, DbType, int>> thisTableMappingPropertyTableFields,
        MemberInfo memberInfo, string propertyName, Type propertyType, TableMappingsType tablesMappings, bool usePrefix,
        bool useProperties, object sender, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, DbType, int>>>> tablesToCreate,
        InfoMessageEventHandler infoMessage, List<string> tables, out List<Type> arrayTypes)
        {


            // size is only assigned and used when a new column is added.
            arrayTypes = null;
            string fieldName;
            string propertyNameForFieldDetection;
            string propertyTypeNameForFieldDetection;
             int size;

            // se é complexo
            if (DbTypeMapper.Instance.Find(propertyType) == null)
            {

                // The original member type is kept because propertyType is replaced by the
                // referenced key's .NET type.
                Type auxPropertyType = propertyType;

                List<Type> arrayTypesEncounteredByComplexProcessing;
                string targetTableName;
                propertyType = ProcessPropertyOrFieldIfComplex(infoMessage, sender, sourceType, sourceTypeName,
                    propertyType, propertyName, out targetTableName,
                    out fieldName, out propertyNameForFieldDetection, out propertyTypeNameForFieldDetection,
                    tablesMappings, usePrefix, useProperties, ref tablesToCreate, tables, out arrayTypesEncounteredByComplexProcessing);

                // Array types found while resolving the complex member are passed up.
                new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypesEncounteredByComplexProcessing);

                // The column name from the complex processing is replaced by the primary-key
                // column of the mapping for the original type's list type name, so that mapping
                // must exist at this point.
                string arrayTypeName = new MergeTableFromObjectUtility().GetListTypeName(auxPropertyType);
                fieldName = tablesMappings[arrayTypeName].FindFieldNameByPropertyName(tablesMappings[arrayTypeName].PrimaryKeyPropertyName);
            }
            else
            {
                // it's a primitive or datetime
                fieldName = new MergeTableFromObjectUtility()
                    .GetTableOrFieldNameWithEventualPrefix(usePrefix, tableName, propertyName);
                // For primitives, field detection uses the member itself within the source type.
                propertyNameForFieldDetection = propertyName;
                propertyTypeNameForFieldDetection = sourceTypeName;
            }

            // if fieldName is not yet added to mappings, we add it
            int propertyNameIndex = tablesMappings[sourceTypeName].FindIndexByFieldName(fieldName, false);
            // A negative index means the column is not yet in the source mapping.
            if (propertyNameIndex < 0)
            {

                // The attribute on the member can change both the column name and its size.
                new MergeTableFromObjectUtility().ArrangeFieldNameAndSizeBasedOnAttribute
                        (tablesMappings, tableName, tableNameExists, memberInfo, propertyType, fieldName,
                                    propertyNameForFieldDetection, propertyTypeNameForFieldDetection, out fieldName, out size);

                // When the column name equals the patched identifier of the property and a foreign
                // key is registered under that name, the column is renamed to the field that maps
                // the foreign key's target property in the target type's mapping.
                if (fieldName == new BatchDataBaseUtility().GetPatchedIdentifier(propertyName, 0, false) && tablesMappings[sourceTypeName].ForeignKeys.ContainsKey(fieldName))
                {
                    Type targetTableType = tablesMappings[sourceTypeName].ForeignKeys[fieldName].TargetTableType;
                    string targetTableTypePropertyName = tablesMappings[sourceTypeName].ForeignKeys[fieldName].TargetTableTypePropertyName;

                    fieldName = tablesMappings[new MergeTableFromObjectUtility()
                        .GetListTypeName(targetTableType)].FindFieldNameByPropertyName(targetTableTypePropertyName);
                }
             
                // avoid name collision
                fieldName = new MergeTableFromObjectUtility()
                    .GetFieldNameRemovingCollision(thisTableMappingPropertyTableFields, fieldName);

                // this will ensure also primitives types will be added to mappings
                thisTableMappingPropertyTableFields.Add(
                    new WritableTuplet<string, string, DbType, int>(propertyName, fieldName,
                        DbTypeMapper.Instance.ToDbType(propertyType), size));

            }
            else
            {
                // update field name of the existing mapping
                tablesMappings[sourceTypeName].PropertyTableFields[propertyNameIndex].Item2 = fieldName;
            }

            // When a primary-key column name was selected and it maps back to this property, this
            // property becomes the mapping's primary key.
            if (selectedPrimaryKeyFieldName != ""
                && propertyName == tablesMappings[sourceTypeName].FindPropertyNameByFieldName(selectedPrimaryKeyFieldName))
            {
                // This runs after the column is added, so the lookup by field name can find it.
                tablesMappings[sourceTypeName].PrimaryKeyPropertyName = propertyName;
            }
        }

        /// <summary>
        /// Resolves a complex member to the table and key it references, registers a foreign key on
        /// the source mapping when the source has no matching column yet, and returns the .NET type
        /// of the referenced key column.
        /// </summary>
        public Type ProcessPropertyOrFieldIfComplex(InfoMessageEventHandler infoMessage, object sender,
        Type sourceType, string sourceTypeName, Type propertyType, string propertyName,
        out string targetTableName, out string sourceTableField, out string propertyNameForFieldDetection,
        out string propertyTypeNameForFieldDetection, TableMappingsType tablesMappings, bool usePrefix, bool useProperties, ref List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, DbType, int>>>> tablesToCreate, List<string> tables, out List<Type> arrayTypes)
        {

            arrayTypes = null;
            // complexType could be 'Company'
            // Complex Types create Tables and are related by foreign key
            // Complex in a primitive array, could be 'Company[]'
            // Or to a Complex Array, or a normal complex field

            const int usePropertyNameIndex = 2;
            // Filled by ObtainTargetTableNameBySourceType; a null key column name aborts
            // processing.
            string targetTablePrimaryKeyPropertyName;
            string targetTablePrimaryKeyFieldName;


            List<Type> arrayTypesEncounteredByPropertyUseOrTypeProcessing;
            ObtainTargetTableNameBySourceType(infoMessage, sender, usePrefix, useProperties, tablesMappings,
                ref tablesToCreate, tables, out targetTableName, out targetTablePrimaryKeyPropertyName,
                out targetTablePrimaryKeyFieldName, out propertyTypeNameForFieldDetection,
                sourceType, propertyType, propertyName, out arrayTypesEncounteredByPropertyUseOrTypeProcessing);
            // Array types from resolving the target are merged before any further lookups.
            new DeleteFromTablesUtility().AddArrayTypesToReturnCollectionOfArrayTypes(ref arrayTypes, arrayTypesEncounteredByPropertyUseOrTypeProcessing);
            // The original member type is kept for the foreign-key definition, since propertyType
            // is replaced below.
            Type sourcePropertyType = propertyType;
            // we ensure this will never happen
            if (targetTablePrimaryKeyFieldName == null)
                throw new ExceptionThrower().CreateException("Error in processing!");


            // The column in the target mapping that the source should refer to.
            string propertyFieldName;

            
            // if it is an array with and attribute, we must extract the name of the field in the source table that is related to the target table
            if (propertyTypeNameForFieldDetection != propertyType.Name)
            {
                // On the array path the detection name is the field name of the third entry
                // (usePropertyNameIndex) of the array type's mapping, so that mapping needs at
                // least three entries.
                propertyNameForFieldDetection = tablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields[usePropertyNameIndex].Item2;
                // The detection name itself is kept as is; only the derived field name has
                // duplicates removed.
                propertyFieldName = new MergeTableFromObjectUtility().RemoveDups(propertyNameForFieldDetection);
            }
            else
            {
                // On the plain path the detection name is the target type's primary-key property
                // and the column is its field name.
                propertyNameForFieldDetection = tablesMappings[propertyType.Name].PrimaryKeyPropertyName;
                propertyFieldName = tablesMappings[propertyType.Name]
                    .FindFieldNameByPropertyName(propertyNameForFieldDetection);
            }

            // If the source mapping has no column of that name, the target's primary-key column
            // and property are used instead.
            if (tablesMappings[sourceTypeName].FindIndexByFieldName(propertyFieldName, false) < 0)
            {
                sourceTableField = targetTablePrimaryKeyFieldName;
                propertyNameForFieldDetection = targetTablePrimaryKeyPropertyName;
            }
            else
            {
                
                // Otherwise the existing source column is referenced, and the detection name set
                // above is kept.
                sourceTableField = propertyFieldName;
            }

            if (propertyTypeNameForFieldDetection == propertyType.Name)
            {
                // The returned type is the .NET equivalent of the referenced key's DbType, so the
                // caller stores a key column rather than the complex type.
                propertyType =
                    DbTypeMapper.Instance.ToNetType(
                        tablesMappings[propertyTypeNameForFieldDetection].FindFieldTypeByPropertyName(tablesMappings[propertyTypeNameForFieldDetection].PrimaryKeyPropertyName));
            }
            else
            {
                // On the array path the type is taken from the same third entry whose field name
                // was used above.
                propertyType =
                    DbTypeMapper.Instance.ToNetType(
                        tablesMappings[propertyTypeNameForFieldDetection].FindFieldTypeByPropertyName(tablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields[usePropertyNameIndex].Item1));
            }

            // Builds the foreign-key column name from the detection property name, then makes it
            // unique among the source mapping's columns.
            var propertyFieldNameManyToOnePreFix = new BatchDataBaseUtility().GetPatchedIdentifier(propertyNameForFieldDetection, 0, false);
            propertyFieldNameManyToOnePreFix =
                        new MergeTableFromObjectUtility()
                        .GetFieldNameRemovingCollision(tablesMappings[sourceTypeName].PropertyTableFields, propertyFieldNameManyToOnePreFix);

            // A foreign key is recorded only while sourceTableField is still absent from the
            // source mapping. When propertyName is null, the primary-key property of the original
            // member type's mapping is used in its place.
            if (tablesMappings[sourceTypeName].FindIndexByFieldName(sourceTableField, false) < 0)
                MergeTableFromObjectInternal.Instance.AddForeignKeyDefinition(tablesMappings,
                    WritableTuplet<string, string, Type, string, Type>.Create(
                propertyName ?? tablesMappings[sourcePropertyType.Name].PrimaryKeyPropertyName, propertyFieldNameManyToOnePreFix, sourcePropertyType, targetTablePrimaryKeyPropertyName, null),
                 tablesMappings[sourceTypeName]);

            // This becomes the new propertyType in ProcessPropertyOrField and decides the DbType
            // of the added column.
            return propertyType;
        }
    }
}
