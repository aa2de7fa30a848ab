/*
 * Holds the naming rules used when object types are mapped onto database tables. These cover
 * table, list and key names built from type names with optional prefixes, matching object members
 * to existing table columns, and renaming columns that collide. Names draw on NameSuggester for
 * the id suffix, the prefix length and the excluded name endings, and mostly end in
 * GetPatchedIdentifier from BatchDataBaseUtility. The suffix that marks duplicate column names is
 * stored in the HttpContext session, so it is shared within a session. The RaiseInfoMessage
 * overloads pass progress text to an optional handler.
 */
namespace DataAccessLibrary.Database.FromXml.MergeTableUtility
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using CoreLibrary.Model.EventArgs;
    using DataAccessLibrary.Database.Batch;
    using DataAccessLibrary.DataAccess;
    using DataAccessLibrary.Database.FromXml.TableMappings;
    using DataAccessLibrary.Internals.Database.Ddl;
    using DataAccessLibrary.Internals.Database.FromXml;
    using DataAccessLibrary.Model.Base.Tuples;
    using DataAccessLibrary.Model.Delegates.Database;
    using DataAccessLibrary.Model.Models.Attributes;
    using DataAccessLibrary.Utility.Base.StringHelpers;
    using DataAccessLibrary.Utility.HelperClasses;

    public class MergeTableFromObjectUtility
    {
        #region Singleton members
        private static MergeTableFromObjectUtility mInstance = new MergeTableFromObjectUtility();

        public static MergeTableFromObjectUtility Instance
        {
            get { return mInstance; }
        }
        #endregion

        // The dup suffix is not a constant because it can be externally changed 
        // in order to intercept any column field name duplications
        public string DupSuffix {
            get {
                // On the first read in a session the suffix is set to _Dup and stored, so later
                // reads and the collision methods see the same value.
                if (DataAccessLibrary.Utility.Base.WebForms.HttpContext.Instance.Session["m_DupSuffix"] == null) {
                    DataAccessLibrary.Utility.Base.WebForms.HttpContext.Instance.Session["m_DupSuffix"] = "_Dup";
                }
                return (string)DataAccessLibrary.Utility.Base.WebForms.HttpContext.Instance.Session["m_DupSuffix"];
            }
            set {
                DataAccessLibrary.Utility.Base.WebForms.HttpContext.Instance.Session["m_DupSuffix"] = value;
            }
        }

        /// <summary>
        /// With usePrefix the key is built from the type name, otherwise from the table name. If
        /// IdSuffix were ID, table Orders would give Orders_ID.
        /// </summary>
        public string BuildPrimaryKeyPropertyName(bool usePrefix, Type sourceType, string tableName)
        {
            string primaryKeyPropertyName;
            if (usePrefix) primaryKeyPropertyName = sourceType.Name + "_" + NameSuggester.Instance.IdSuffix;
            else primaryKeyPropertyName = tableName + "_" + NameSuggester.Instance.IdSuffix;
            
            return primaryKeyPropertyName;
        }

        /// <summary>
        /// Removes an excluded word that sits just before the underscore and IdSuffix ending: with
        /// Type excluded and suffix ID, OrderType_ID becomes Order_ID. Each excluded entry is tried
        /// in list order on the already shortened name.
        /// </summary>
        public string ExcludeNamesInPrimaryKey(string name)
        {
            for (int i = 0; i < NameSuggester.Instance.NamesToExcludeInPrefixes.Count; i++)
            {
                if (name.EndsWith(NameSuggester.Instance.NamesToExcludeInPrefixes[i] + "_" + NameSuggester.Instance.IdSuffix))
                {
                    name = name.Substring(0, name.Length - NameSuggester.Instance.NamesToExcludeInPrefixes[i].Length - 1 - NameSuggester.Instance.IdSuffix.Length) + "_" + NameSuggester.Instance.IdSuffix;
                }
            }
            return name;
        }

        /// <summary>
        /// Cuts an excluded word from the very end of a table name, e.g. OrderType becomes Order,
        /// with each entry tried in list order.
        /// </summary>
        public string ExcludeNamesInTableName(string name)
        {
            for (int i = 0; i < NameSuggester.Instance.NamesToExcludeInPrefixes.Count; i++)
            {
                if (name.EndsWith(NameSuggester.Instance.NamesToExcludeInPrefixes[i]))
                {
                    name = name.Substring(0, name.Length - NameSuggester.Instance.NamesToExcludeInPrefixes[i].Length);
                }
            }
            return name;
        }

        public string GetListTypeName(Type targetTableType)
        {
            string name = targetTableType.Name;
            return GetListTypeName(name);
        }

        /// <summary>
        /// A name ending in [] becomes the element name plus List, and an excluded word in front of
        /// List is moved after it. With Type excluded, OrderType[] gives OrderTypeList and then
        /// OrderListType. Other names are returned unchanged.
        /// </summary>
        public string GetListTypeName(string targetTableTypeName)
        {
            string name = targetTableTypeName;
            if (targetTableTypeName.EndsWith("[]"))
            {
                targetTableTypeName = targetTableTypeName.Replace("[]", "");
                name = targetTableTypeName + "List";
                for (int i = 0; i < NameSuggester.Instance.NamesToExcludeInPrefixes.Count; i++)
                {
                    if (name.EndsWith(NameSuggester.Instance.NamesToExcludeInPrefixes[i] + "List"))
                    {
                        name = name.Substring(0, name.Length - 4 - NameSuggester.Instance.NamesToExcludeInPrefixes[i].Length) + "List" + NameSuggester.Instance.NamesToExcludeInPrefixes[i];
                    }
                }
            }
            return name;
        }

        public string GetTrueNamePatchingArrayType(Type sourceType)
        {
            string name = sourceType.Name;
            name = GetTrueNamePatchingArrayType(name);
            return name;
        }

        /// <summary>
        /// Only array names change here, so this gives the same result as GetListTypeName, which
        /// also leaves other names alone.
        /// </summary>
        public string GetTrueNamePatchingArrayType(string name)
        {
            if (name.EndsWith("[]"))
            {
                name = GetListTypeName(name);
            }
            return name;
        }

        /// <summary>
        /// Finds a prefix for tableName that no entry in tables shares. On a clash the prefix's
        /// last two characters become a counter plus an underscore, and the scan restarts from the
        /// first table. If GetPrefix returned AB_ and it clashed, the next try would be A0_, then
        /// A1_, until a free prefix is found.
        /// </summary>
        public string PatchPrefixPreventingDuplicates(List<string> tables, string tableName)
        {
            string prefix = NameSuggester.Instance.GetPrefix(tableName);
            int numToPatch = 0;
            for (int i = 0; i < tables.Count; i++)
            {
                if (NameSuggester.Instance.GetPrefix(tables[i]) == prefix)
                {
                    prefix = prefix.Substring(0, prefix.Length - 2) + numToPatch + "_";
                    i = -1;
                    numToPatch++;
                }
            }
            return prefix;
        }
        
        public void RaiseInfoMessage(MergeTableFromObject.InfoMessageEventHandler infoMessage, object sender, string message)
        {
            // Does nothing when no handler is attached.
            if (infoMessage != null)
            {
                infoMessage(sender, new ValueEventArgs<string>(message));
            }
        }

        public void RaiseInfoMessage(MergeTableFromObject.InfoMessageEventHandler infoMessage, object sender, ValueEventArgs<string> e)
        {
            if (infoMessage != null)
            {
                infoMessage(sender, e);
            }
        }

        public void RaiseInfoMessage(MergeTableFromObject.InfoMessageEventHandler infoMessage, object sender, ConstructMessageDelegate constructMessageDelegate, string tableName, Dictionary<string, object> values)
        {
            // The message is built only when a handler is attached, so the delegate is not called
            // otherwise.
            if (infoMessage != null)
            {
                string message = constructMessageDelegate(tableName, values);
                this.RaiseInfoMessage(infoMessage, sender, new ValueEventArgs<string>(message));
            }
        }


        #region Instance members
        /// <summary>
        /// Default constructor
        /// </summary>
        internal MergeTableFromObjectUtility() { }
        #endregion

        #region Internal methods
        /// <summary>
        /// A FieldName attribute on the member decides both the name and the size, and an
        /// attributed name is used without collision renaming. Without the attribute, the name is
        /// first matched against the existing table's columns, or against the mapped fields when
        /// the table does not exist. If that gives null, it is matched against the mapped fields,
        /// throwing when nothing fits. The result is then renamed away from collisions in the
        /// mapping of propertyTypeNameForFieldDetection, and the size comes from the member type.
        /// </summary>
        internal void ArrangeFieldNameAndSizeBasedOnAttribute(TableMappingsType mTablesMappings, string tableName, bool tableNameExists, System.Reflection.MemberInfo memberInfo, Type propertyType, string sourceTableField, string propertyNameForFieldDetection, string propertyTypeNameForFieldDetection, out string fieldName, out int fieldSize)
        {
            fieldName = null;
            fieldSize = -1;
            this.ExtractFieldNameSizeByAttributes(memberInfo, ref fieldName, ref fieldSize);

            if (fieldName == null)
            {
                fieldName = GetFieldNameBasedOnProperty(mTablesMappings, sourceTableField, tableName, tableNameExists, propertyTypeNameForFieldDetection, propertyNameForFieldDetection, false);

                if (fieldName == null)
                {
                    fieldName = GetFieldNameBasedOnProperty(mTablesMappings, sourceTableField, tableName, false, propertyTypeNameForFieldDetection, propertyNameForFieldDetection, true);
                }

                fieldName = GetFieldNameRemovingCollision(mTablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields, fieldName);
                fieldSize = GetFieldSizeByPropertyType(propertyType);
            }
        }

        /// <summary>
        /// Returns null when a mapping already exists under the type's name, so each type is
        /// processed once; otherwise the type comes back unchanged.
        /// </summary>
        internal Type CheckIfTypeProcessed(TableMappingsType mTablesMappings, Type typeToProcess)
        {
            if (typeToProcess == null)
                return null;
            foreach (string propertyName in mTablesMappings.Keys)
            {
                if (propertyName == typeToProcess.Name)
                {
                    typeToProcess = null; break;
                }
            }
            return typeToProcess;
        }

        internal object[] ExtractFieldNameSizeByAttributes(System.Reflection.MemberInfo memberInfo, ref string propertyOrFieldName, ref int tableFieldSize)
        {
            // Only the first FieldName attribute is read, inherited ones included, and the refs
            // stay unchanged when there is none. The array is returned so the caller can tell
            // whether one was found.
            var fieldNameAttributes = memberInfo.GetCustomAttributes(typeof(FieldNameAttribute), true);
            if (fieldNameAttributes.Length > 0)
            {
                propertyOrFieldName = ((FieldNameAttribute)fieldNameAttributes[0]).FieldName;
                tableFieldSize = ((FieldNameAttribute)fieldNameAttributes[0]).FieldSize;
            }
            return fieldNameAttributes;
        }

        internal string FindItem(string propertyTypeName, Dictionary<string, ForeignKeyDefinition> foreignKeys, bool throwException)
        {
            // Returns the key of the first foreign key whose target type has this simple name.
            // Only Name is compared, so same-named types in different namespaces match alike.
            foreach (string propertyName in foreignKeys.Keys)
            {
                if (foreignKeys[propertyName].TargetTableType.Name == propertyTypeName)
                {
                    return propertyName;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException("Unable to fing Item by Foreign Keys");
            }

            return null;
        }

        /// <summary>
        /// True when any entry's first item equals propertyName, compared case-sensitively.
        /// </summary>
        internal bool FindPropertyByName(List<WritableTuplet<string, string, DbType, int>> propertyTableFields, string propertyName)
        {
            foreach (var propertyInfo in propertyTableFields)
            {
                if (propertyInfo.Item1 == propertyName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive match on each entry's first item, giving the index of the first match
        /// or -1.
        /// </summary>
        internal int FindTableCorrespondingToName(string sourceTypeName, WritableTuplet<string, string[]>[] tableNames)
        {
            bool found = false;
            int i;
            for (i = 0; i < tableNames.Length; i++)
            {
                if (tableNames[i].Item1.ToLower() == sourceTypeName.ToLower())
                {
                    found = true;
                    break;
                }
            }
            if (found)
            {
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Tries three steps in order. First, the patched source name, with trailing duplicate
        /// suffixes removed, is compared with each column, ignoring case when names are converted
        /// to upper case, and the patched source name is returned. Next, a column equal to or
        /// ending in the source or property name without underscores is returned. Last, the method
        /// throws, returns the source name when the table does not exist, or returns null.
        /// </summary>
        internal string GetFieldNameBasedOnProperty(TableMappingsType mTablesMappings, string sourceFieldName, string tableName, bool tableExists, string propertyTypeNameForFieldDetection, string propertyNameForFieldDetection, bool throwException)
        {
            List<string> fieldNames = new List<string>();
            if (tableExists)
            {
                fieldNames.AddRange(DataAccess.DataBaseSchema.SchemaUtility.Instance.Metadata[tableName].FieldNames);
            }
            else
            {
                fieldNames.AddRange(new DataAccessLibrary.Internals.Database.FromXml.TableMappings.SearcherUtility().GetFieldNamesFromTablesMappings(mTablesMappings, propertyTypeNameForFieldDetection));
            }

            foreach (string fieldNameInTable in fieldNames)
            {
                // The patched name is stored back into sourceFieldName, so the later searches and
                // the returned value use it whenever fieldNames is not empty.
                sourceFieldName = new BatchDataBaseUtility().GetPatchedIdentifier(sourceFieldName, 0, false);
                string fieldNameDups = this.RemoveDups(sourceFieldName);

                if (fieldNameInTable == fieldNameDups ||
                    (DataBase.Instance.ConvertNamesToUpperCase && fieldNameInTable != null && fieldNameDups != null && fieldNameInTable.ToUpper() == fieldNameDups.ToUpper()))
                {
                    return sourceFieldName;
                }
            }

            // try with field name eventually concatenated with table name

            foreach (string fieldNameInTable in fieldNames)
            {
                // For example, a source name Order_Date matches a column OrderDate, or any column
                // ending in OrderDate, such as ORD_OrderDate.
                if (fieldNameInTable == sourceFieldName.Replace("_", "") ||
                    fieldNameInTable == propertyNameForFieldDetection.Replace("_", "") ||
                    fieldNameInTable.EndsWith(sourceFieldName.Replace("_", "")) ||
                    fieldNameInTable.EndsWith(propertyNameForFieldDetection.Replace("_", "")))
                {
                    return fieldNameInTable;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(tableName + " does not conrains field " + sourceFieldName);
            }
            else if (!tableExists)
            {
                return sourceFieldName;
            }

            return null;
        }

        internal string GetFieldNameRemovingCollision(List<WritableTuplet<string, string, DbType, int>> propertyTableFieldsValue, string fieldName)
        {
            return this.GetFieldNameRemovingCollision(propertyTableFieldsValue, fieldName, this.DupSuffix);
        }

        internal string GetFieldNameRemovingCollision(List<WritableTuplet<string, string, DbType, int>> propertyTableFieldsValue, string fieldName, string dupSuffix)
        {
            // Names are compared without their prefix and in upper case. One match is the field
            // itself; a second match means a collision.
            string noPrefixFieldName = DdlUtilityInternal.Instance.RemoveNamePrefix(fieldName).ToUpper();

            int numDups = 0;

            for (int i = 0; i < propertyTableFieldsValue.Count; i++)
            {
                if (DdlUtilityInternal.Instance.RemoveNamePrefix(propertyTableFieldsValue[i].Item2).ToUpper() == noPrefixFieldName)
                {
                    numDups++;
                }
                // On a collision the suffix is appended and the scan restarts from the first
                // field, repeating until the suffixed name occurs at most once. From then on the
                // new name is compared in full, not with its prefix removed.
                if (numDups > 1)
                {
                    // already set, re-run for controls
                    numDups = 0;
                    i = -1;
                    fieldName += dupSuffix;
                    noPrefixFieldName = fieldName.ToUpper(); // re-init
                }
            }

            // Stacked suffixes are replaced by a count: with _Dup, Name_Dup_Dup is cut to Name_Dup
            // with a count of 2 and becomes Name_2. A single _Dup stays as it is.
            int numDupSuffixes = fieldName.EndsWith(dupSuffix) ? 1 : 0;
            while (fieldName.EndsWith(dupSuffix + dupSuffix))
            {
                numDupSuffixes++;
                fieldName = fieldName.Substring(0, fieldName.Length - dupSuffix.Length); // reduce to only one dup suffix
            }

            if (numDupSuffixes > 1)
            {
                fieldName = fieldName.Substring(0, fieldName.Length + 1 - dupSuffix.Length) + numDupSuffixes.ToString();
            }

            fieldName = new BatchDataBaseUtility().GetPatchedIdentifier(fieldName, 0, false);
            return fieldName;
        }

        internal int GetFieldSizeByPropertyType(Type propertyType)
        {
            // Strings and arrays get the configured string size; any other type gets -1, the same
            // value used when no size is set.
            if (propertyType == typeof(string) || propertyType.IsSubclassOf(typeof(Array)))
            {
                return MergeTableFromObjectInternal.Instance.StringSizeProperty;
            }
            else
            {
                return -1;
            }
        }

        internal string GetTableName(TableMappingsType mTablesMappings, Type sourceType, bool usePrefix)
        {
            // before loading from table name attribute, load table name per property
            string tableName;
            // Lookup order: an existing mapping under the type name, then a TableName attribute
            // declared on the type itself (not inherited), then a name built from the type name,
            // with array types turned into their List name first.
            string propertyName = sourceType.Name;

            if (mTablesMappings.ContainsKey(propertyName))
            {
                return mTablesMappings[propertyName].TableName;
            }

            var tableNameAttributes = sourceType.GetCustomAttributes(typeof(TableNameAttribute), false);
            if (tableNameAttributes.Length > 0)
            {
                tableName = ((TableNameAttribute)tableNameAttributes[0]).TableName;
            }
            else
            {
                string tableNameToConvert = sourceType.Name;
                if (tableNameToConvert.EndsWith("[]"))
                {
                    tableNameToConvert = this.GetListTypeName(sourceType);
                }
                tableName = this.GetTableOrFieldNameWithEventualPrefix(usePrefix, tableNameToConvert, tableNameToConvert);
            }
            return tableName;
        }

        /// <summary>
        /// With usePrefix, a name already of the form prefix_word, with no further underscore, is
        /// kept. Otherwise a prefix from nameForPrefix is joined to the name without underscores,
        /// or to IdSuffix alone for key names: if PrefixLenght were 3, ABC_Order and Order_Date
        /// give ABC_OrderDate. Without such a prefix, NameSuggester builds the name. Without
        /// usePrefix, excluded words are cut, treating the name as a table name when both names are
        /// equal and as a key name otherwise.
        /// </summary>
        internal string GetTableOrFieldNameWithEventualPrefix(bool usePrefix, string nameForPrefix, string name)
        {
            string prefix = null;

            if (usePrefix)
            {
                // A name no longer than PrefixLenght has no prefix.
                if (nameForPrefix.Length > NameSuggester.Instance.PrefixLenght && nameForPrefix[NameSuggester.Instance.PrefixLenght] == '_')
                {
                    prefix = nameForPrefix.Substring(0, NameSuggester.Instance.PrefixLenght);
                }

                if (name.Length > NameSuggester.Instance.PrefixLenght && name[NameSuggester.Instance.PrefixLenght] == '_' && !name.Substring(NameSuggester.Instance.PrefixLenght + 1).Contains("_"))
                {
                    return name;
                }
                else
                {
                    if (prefix != null)
                    {
                        string partialName = name.EndsWith("_" + NameSuggester.Instance.IdSuffix) ? NameSuggester.Instance.IdSuffix : name.Replace("_", "");
                        return prefix + "_" + partialName;
                    }
                    else
                    {
                        if (name.EndsWith("_" + NameSuggester.Instance.IdSuffix))
                        {
                            return NameSuggester.Instance.GetTableOrFieldName(nameForPrefix, NameSuggester.Instance.IdSuffix);
                        }
                        else
                        {
                            return NameSuggester.Instance.GetTableOrFieldName(nameForPrefix, name.Replace("_", ""));
                        }
                    }
                }
            }
            else if (nameForPrefix == name)
            {
                name = new BatchDataBaseUtility().GetPatchedIdentifier(this.ExcludeNamesInTableName(name), 0, false);
                return name;
            }
            else
            {
                name = new BatchDataBaseUtility().GetPatchedIdentifier(this.ExcludeNamesInPrimaryKey(name), 0, false);
                return name;
            }
        }

        internal void RemoveDuplicateNamesFromTable(TableMapping mapping)
        {
            // Walks the fields from last to first and renames any field whose name collides with
            // another. A rename changes the list in place, so later checks in the loop see it.
            for (int i = mapping.PropertyTableFields.Count-1; i >= 0; i--)
            {
                string fieldNamePropName = mapping.PropertyTableFields[i].Item2;
                var newFieldName = this.GetFieldNameRemovingCollision(mapping.PropertyTableFields, fieldNamePropName);
                if (newFieldName != fieldNamePropName)
                {
                    mapping.PropertyTableFields[i].Item2 = newFieldName;
                }
            }
        }

        /// <summary>
        /// Strips repeated trailing duplicate suffixes, e.g. Name_Dup_Dup becomes Name. When names
        /// are converted to upper case, the name is upper-cased first and _DUP is stripped instead.
        /// </summary>
        internal string RemoveDups(string fieldName)
        {
            if (!DataBase.Instance.ConvertNamesToUpperCase)
            {
                while (fieldName.EndsWith(this.DupSuffix))
                {
                    fieldName = fieldName.Substring(0, fieldName.Length - "_DUP".Length);
                }
            }
            else
            {
                fieldName = fieldName.ToUpper();
                while (fieldName.EndsWith("_DUP"))
                {
                    fieldName = fieldName.Substring(0, fieldName.Length - "_DUP".Length);
                }
            }
            return fieldName;
        }

        #endregion
    }
}
