/*
 * Describes how one mapped type corresponds to a database table: the table name,
 * property-to-column entries with DbType and size, foreign keys, key values, source selects and
 * array properties. CreateAndAdd builds a populated mapping and passes each field-mapping tuple to
 * MergeTableFromObjectInternal.AddForeignKeyDefinition. The Find methods scan PropertyTableFields
 * in order and return the first match. Each has a one-argument form that throws on a miss and a
 * two-argument form that, given false, returns a sentinel instead. Lookups by column name compare
 * upper-cased names when DataBase.Instance.ConvertNamesToUpperCase is set.
 */
namespace DataAccessLibrary.Database.FromXml.TableMappings
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;
    using Batch;
    using DataAccess;
    using Database.FromXml.MergeTableUtility;
    using DataAccessLibrary.Internals.Database.FromXml;
    using DataAccessLibrary.Utility.HelperClasses;
    using Model.Base.Tuples;
    using DataAccessLibrary.Utility.Base;

    public class TableMapping
    {
        /// <summary>
        /// Leaves every collection property and SourceType null, unlike the private constructor.
        /// CreateAndAdd does not read the instance it is called on, so calling it through Instance
        /// still yields a fully initialised mapping.
        /// </summary>
        internal TableMapping()
        {
        }

        /// <summary>
        /// Creates every collection empty. KeyValues, ForeignKeys, SourceSelects and
        /// ArrayProperties are getter-only, so other code fills them in place rather than replacing
        /// them.
        /// </summary>
        private TableMapping(Type sourceType)
        {
            this.SourceType = sourceType;
            this.ForeignKeys = new Dictionary<string, ForeignKeyDefinition>();
            this.PropertyTableFields = new List<WritableTuplet<string, string, DbType, int>>();
            this.KeyValues = new List<WritableTuplet<string, object, List<WritableTuplet<string, object>>>>();
            this.SourceSelects = new SourceSelectsType();
            this.ArrayProperties = new Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>>();
        }

        public static TableMapping Instance { get; } = new TableMapping();

        /// <summary>
        /// Each entry is (column name, key value, list of name/value pairs).
        /// DeleteFromTablesUtility adds entries with a null value and an empty list, or with
        /// provider-supplied pairs.
        /// </summary>
        public List<WritableTuplet<string, object, List<WritableTuplet<string, object>>>> KeyValues { get; }

        public SourceSelectsType SourceSelects { get; }

        public string PrimaryKeyPropertyName { get; set; }

        /// <summary>
        /// Each entry is (property name, column name, DbType, size). The Find methods read Item1 as
        /// the property, Item2 as the column, Item3 as the type and Item4 as the size. Because
        /// lookups stop at the first match and the index methods return positions, the order of
        /// this list is significant.
        /// </summary>
        public List<WritableTuplet<string, string, DbType, int>> PropertyTableFields { get; private set; }

        public string TableName { get; private set; }

        public Dictionary<string, ForeignKeyDefinition> ForeignKeys { get; }

        public Type SourceType { get; set; }

        public Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> ArrayProperties { get; }

        public TableMapping CreateAndAdd(
            TableMappingsType tablesMappings,
            Type mappedType,
            string tableName,
            WritableTuplet<string, string, DbType, int>[] propertyTableField,
            params WritableTuplet<string, string, Type, string, Type>[] fieldMapping)
        {
            // The mapping is created before the loop, so each AddForeignKeyDefinition call
            // receives the mapping being built.
            TableMapping aRetVal = new TableMapping(mappedType) { TableName = tableName };
            foreach (WritableTuplet<string, string, Type, string, Type> tuplet in fieldMapping)
            {
                MergeTableFromObjectInternal.Instance.AddForeignKeyDefinition(
                    tablesMappings,
                    tuplet,
                    aRetVal);
            }

            // A null array becomes an empty list, so every Find loop runs zero times and ends in
            // the throw or sentinel path instead of a null dereference. The new list holds its own
            // element slots, so later reassignment of slots in the caller's array does not reach
            // the mapping.
            aRetVal.PropertyTableFields = propertyTableField == null
                                              ? new List<WritableTuplet<string, string, DbType, int>>(0)
                                              : new List<WritableTuplet<string, string, DbType, int>>(
                                                    propertyTableField);
            return aRetVal;
        }

        public string FindFieldNameByPropertyName(string propertyName)
        {
            // Throwing form. Pass false to the overload below to get null on a miss instead.
            return this.FindFieldNameByPropertyName(propertyName, true);
        }

        public string FindFieldNameByPropertyName(
            string propertyName,
            bool throwException)
        {
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                // Accepts either the raw property name or the name returned by
                // BatchDataBaseUtility.GetPatchedIdentifier for the entry. A caller holding the
                // patched spelling therefore still finds the column. A new utility object is
                // created for each entry examined.
                if (propertyName == tuplet.Item1
                    || propertyName == new BatchDataBaseUtility().GetPatchedIdentifier(tuplet.Item1))
                {
                    return tuplet.Item2;
                }
            }

            // Reached only when no entry matched. The exception message is built by
            // MethodDescriber from the current method and the name that was searched for.
            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), propertyName));
            }

            return null;
        }

        public string FindFieldNameByPropertyNameContaining(string propertyName)
        {
            return this.FindFieldNameByPropertyNameContaining(propertyName, true);
        }

        public string FindFieldNameByPropertyNameContaining(
            string propertyName,
            bool throwException)
        {
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                // Substring match in both directions. Searching "CustomerId" matches an entry
                // "Id", and searching "Customer" matches an entry "CustomerIdExt". Since the first
                // hit wins, list order decides between several partial matches. An empty
                // propertyName matches the first entry, because every string contains the empty
                // string.
                if (propertyName.Contains(tuplet.Item1) || tuplet.Item1.Contains(propertyName))
                {
                    return tuplet.Item2;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), propertyName));
            }

            return null;
        }

        public int FindFieldSizeByFieldName(string fieldName)
        {
            return this.FindFieldSizeByFieldName(fieldName, true);
        }

        public int FindFieldSizeByFieldName(
            string fieldName,
            bool throwException)
        {
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                // Both names pass through RemoveDups before comparison, so whatever that method
                // strips does not prevent a match. The cleaned search name is recomputed on every
                // iteration although it does not depend on the entry.
                string cleanFieldName = new MergeTableFromObjectUtility().RemoveDups(fieldName);
                string cleanMappedFieldName = new MergeTableFromObjectUtility().RemoveDups(tuplet.Item2);

                // With ConvertNamesToUpperCase set, "OrderId" and "ORDERID" match. Otherwise the
                // == comparison is ordinal and case-sensitive.
                if (DataBase.Instance.ConvertNamesToUpperCase)
                {
                    if (cleanFieldName.ToUpper() == cleanMappedFieldName.ToUpper())
                    {
                        return tuplet.Item4;
                    }
                }
                else
                {
                    if (cleanFieldName == cleanMappedFieldName)
                    {
                        return tuplet.Item4;
                    }
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), fieldName));
            }

            // With throwException false, -1 signals that no column matched.
            return -1;
        }

        public int FindFieldSizeByPropertyName(string propertyName)
        {
            return this.FindFieldSizeByPropertyName(propertyName, true);
        }

        public int FindFieldSizeByPropertyName(
            string propertyName,
            bool throwException)
        {
            // Exact, case-sensitive match on the property name only. Unlike
            // FindFieldNameByPropertyName, it does not try the patched identifier.
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                if (propertyName == tuplet.Item1)
                {
                    return tuplet.Item4;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), propertyName));
            }

            return -1;
        }

        public DbType FindFieldTypeByFieldName(string fieldName)
        {
            return this.FindFieldTypeByFieldName(fieldName, true);
        }

        public DbType FindFieldTypeByFieldName(
            string fieldName,
            bool throwException)
        {
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                string cleanFieldName = new MergeTableFromObjectUtility().RemoveDups(fieldName);
                string cleanMappedFieldName = new MergeTableFromObjectUtility().RemoveDups(tuplet.Item2);

                if (DataBase.Instance.ConvertNamesToUpperCase)
                {
                    if (cleanFieldName.ToUpper() == cleanMappedFieldName.ToUpper())
                    {
                        return tuplet.Item3;
                    }
                }
                else
                {
                    if (cleanFieldName == cleanMappedFieldName)
                    {
                        return tuplet.Item3;
                    }
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), fieldName));
            }

            // The no-match value is DbType.Object, so with throwException false it cannot be told
            // apart from a column actually mapped as DbType.Object.
            return DbType.Object;
        }

        public DbType FindFieldTypeByPropertyName(string propertyName)
        {
            return this.FindFieldTypeByPropertyName(propertyName, true);
        }

        public DbType FindFieldTypeByPropertyName(
            string propertyName,
            bool throwException)
        {
            // Same exact comparison as FindFieldSizeByPropertyName, but it returns the DbType held
            // in Item3.
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                if (propertyName == tuplet.Item1)
                {
                    return tuplet.Item3;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), propertyName));
            }

            return DbType.Object;
        }

        public int FindIndexByFieldName(string fieldName)
        {
            return this.FindIndexByFieldName(fieldName, true);
        }

        public int FindIndexByFieldName(
            string fieldName,
            bool throwException)
        {
            // The returned value is a position in PropertyTableFields, usable directly as an index
            // into that list. It is -1 on a miss when not throwing.
            for (int index = 0; index < this.PropertyTableFields.Count; index++)
            {
                string cleanFieldName = new MergeTableFromObjectUtility().RemoveDups(fieldName);
                string cleanPropertyFieldName =
                    new MergeTableFromObjectUtility().RemoveDups(this.PropertyTableFields[index].Item2);

                if (DataBase.Instance.ConvertNamesToUpperCase)
                {
                    if (cleanFieldName.ToUpper() == cleanPropertyFieldName.ToUpper())
                    {
                        return index;
                    }
                }
                else
                {
                    if (cleanFieldName == cleanPropertyFieldName)
                    {
                        return index;
                    }
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), fieldName));
            }

            return -1;
        }

        public int FindIndexByPropertyName(string propertyName)
        {
            return this.FindIndexByPropertyName(propertyName, true);
        }

        public int FindIndexByPropertyName(
            string propertyName,
            bool throwException)
        {
            // Exact property-name match. The first matching position wins if a property name
            // appears more than once.
            for (int index = 0; index < this.PropertyTableFields.Count; index++)
            {
                if (propertyName == this.PropertyTableFields[index].Item1)
                {
                    return index;
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                    + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), propertyName));
            }

            return -1;
        }

        public string FindPropertyNameByFieldName(string fieldName)
        {
            return this.FindPropertyNameByFieldName(fieldName, true);
        }

        public string FindPropertyNameByFieldName(
            string fieldName,
            bool throwException)
        {
            // Unlike the other column-name lookups, names here do not go through RemoveDups. Only
            // the exact column name matches, or its case-folded form when upper-case conversion is
            // on.
            foreach (WritableTuplet<string, string, DbType, int> tuplet in this.PropertyTableFields)
            {
                if (DataBase.Instance.ConvertNamesToUpperCase)
                {
                    if (fieldName.ToUpper() == tuplet.Item2.ToUpper())
                    {
                        return tuplet.Item1;
                    }
                }
                else
                {
                    if (fieldName == tuplet.Item2)
                    {
                        return tuplet.Item1;
                    }
                }
            }

            if (throwException)
            {
                throw new ExceptionThrower().CreateException(
                    "Error calling: "
                     + MethodDescriber.CreateMethodStringDescribingIt(MethodBase.GetCurrentMethod(), fieldName));
            }

            return null;
        }

        /// <summary>
        /// List of (foreign key definition, string) pairs. Within this class it is only created
        /// empty by the private constructor.
        /// </summary>
        public class SourceSelectsType : List<WritableTuplet<ForeignKeyDefinition, string>>
        {
            public SourceSelectsType()
            {
            }
        }
    }
}
