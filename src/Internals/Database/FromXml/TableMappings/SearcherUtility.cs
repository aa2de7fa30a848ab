/*
 * Looks up table mappings and table names: it finds a mapping by its table name, lists a mapping's
 * column names, and matches a type name against a list of candidate table names.
 */
namespace DataAccessLibrary.Internals.Database.FromXml.TableMappings
{
    using global::DataAccessLibrary.Database.FromXml.MergeTableUtility;
    using global::DataAccessLibrary.Database.FromXml.TableMappings;
    using global::DataAccessLibrary.Model.Base.Tuples;
    using global::DataAccessLibrary.Utility.HelperClasses;

    internal class SearcherUtility
    {
        public static SearcherUtility Instance { get; } = new SearcherUtility();

        /// <summary>
        /// Same lookup as the overload below, but it throws when no mapping has that table name.
        /// </summary>
        internal TableMapping FindTableMappingByTableName(TableMappingsType mTablesMappings, string targetTableName)
        {
            return FindTableMappingByTableName(mTablesMappings, targetTableName, true);
        }

        /// <summary>
        /// Linear search over the mappings, comparing TableName exactly and case-sensitively. The
        /// first match in key enumeration order wins, so if two mappings share a table, that order
        /// decides which one is returned. When throwException is false, a miss returns null.
        /// </summary>
        internal TableMapping FindTableMappingByTableName(TableMappingsType mTablesMappings, string targetTableName, bool throwException)
        {
            foreach (string key in mTablesMappings.Keys)
            {
                if (mTablesMappings[key].TableName == targetTableName)
                {
                    return mTablesMappings[key];
                }
            }
            if (throwException)
            {
                throw new ExceptionThrower().CreateException("Unable to find TableMapping by TableName");
            }
            return null;
        }

        internal string[] GetFieldNamesFromTablesMappings(TableMappingsType mTablesMappings, string propertyTypeNameForFieldDetection)
        {
            // Returns the column names in field order, one slot per field, so index 0 holds the
            // primary key column.
            string[] names = new string[mTablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields.Count];
            for (int index = 0; index < mTablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields.Count; ++index)
            {
                names[index] = ((WritableTuplet<string, string>)mTablesMappings[propertyTypeNameForFieldDetection].PropertyTableFields[index]).Item2;
            }
            return names;
        }
        /// <summary>
        /// A mapped type is matched through its mapping's table name. An unmapped one is tried
        /// first without a trailing "type" in any letter case, then by its full name; for
        /// "OrderType" that means "Order", then "OrderType". No match throws, and a match returns
        /// the first item of the matched entry.
        /// </summary>
        internal string GetMappedTableName(TableMappingsType mTablesMappings, WritableTuplet<string, string[]>[] tableNames, string sourceTypeName)
        {
            int tableIndex = -1;
            if (mTablesMappings.ContainsKey(sourceTypeName))
            {
                tableIndex = new MergeTableFromObjectUtility().FindTableCorrespondingToName(mTablesMappings[sourceTypeName].TableName, tableNames);
            }
            else
            {
                if (sourceTypeName.ToLower().EndsWith("type"))
                {
                    tableIndex = new MergeTableFromObjectUtility().FindTableCorrespondingToName(sourceTypeName.Substring(0, sourceTypeName.Length - "type".Length), tableNames);
                }
                if (tableIndex < 0)
                {
                    tableIndex = new MergeTableFromObjectUtility().FindTableCorrespondingToName(sourceTypeName, tableNames);
                }
            }
            if (tableIndex < 0)
            {
                throw new ExceptionThrower().CreateException("Unable to Serialize object of type: " + sourceTypeName);
            }
            return ((WritableTuplet<string>)tableNames[tableIndex]).Item1;
        }
    }
}
