/*
 * Stores object graphs in database tables and reads them back. DoSerializeInternal sends a value
 * to the dictionary, list or plain-object writer. Each writer takes a per-table id from
 * GetNextObjectSerializationIdInternal and writes nested values first, through
 * AppendRightValueType and ExtractValueInternal, so that its own row can hold their ids.
 * Bookkeeping held by ObjectSerializer carries state between calls: the id given to each object
 * per table, the tables already set up, and foreign-key DDL queued as text. A dictionary becomes a
 * row pointing at a key list and a value list, a list becomes an "Ids" row plus (list id,
 * position, value) rows, and any other object becomes one row with a column per field;
 * DoDeserializeInternal and ReadValue follow that layout back.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Data;
using System.Diagnostics;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Extenders.Base;
using DataAccessLibrary.Model.Base;
using DataAccessLibrary.Model.Database;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.HelperClasses;
using DataAccessLibrary.Utility.Reflection;
using System.Drawing;
using CoreLibrary.Conversion;
using Math = System.Math;
using DataAccessLibrary.Utility.Database.DataAccessUtility;
using DataAccessLibrary.Utility.Database.Serialization;

namespace DataAccessLibrary.Internals.Database.Utility.Serialization
{
    internal class ObjectSerializerInternal
    {
        /// <summary>
        /// The constructor is private, so Instance is the single object of this class; per-user
        /// state lives in the session-backed properties below, not in instance fields.
        /// </summary>
        private ObjectSerializerInternal() { }

        public static ObjectSerializerInternal Instance { get; } = new ObjectSerializerInternal();

        /// <summary>
        /// None of these six properties has a backing field: each reads and writes the current
        /// session under the declaring type's full name plus a suffix such as
        /// "m_ForeignKeyConstraints", so the collection lasts across the requests of one session.
        /// The getter only casts what is stored, so a collection has to be assigned before it is
        /// used.
        /// </summary>
        internal List<string> ForeignKeyConstraints
        {
            get
            {
                // Inside the accessor, MethodBase.GetCurrentMethod() is the accessor itself, whose
                // DeclaringType is this class, so the getter and setter build the same session
                // key.
                return (List<string>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_ForeignKeyConstraints"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_ForeignKeyConstraints"] = value;
            }
        }
        internal Dictionary<string, Type> KeyTypes
        {
            get
            {
                return (Dictionary<string, Type>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_KeyTypes"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_KeyTypes"] = value;
            }
        }
        internal Dictionary<string, Dictionary<object, int>> SerializedId
        {
            get
            {
                return (Dictionary<string, Dictionary<object, int>>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedId"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedId"] = value;
            }
        }
        internal List<object> SerializedObjects
        {
            get
            {
                return (List<object>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedObjects"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedObjects"] = value;
            }
        }
        internal List<string> SerializedTypes
        {
            get
            {
                return (List<string>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedTypes"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_SerializedTypes"] = value;
            }
        }
        internal Dictionary<string, Type> ValueTypes
        {
            get
            {
                return (Dictionary<string, Type>)HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_ValueTypes"];
            }
            set
            {
                HttpContext.Instance.Session[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_ValueTypes"] = value;
            }
        }

        /// <summary>
        /// Builds the parameter for one column of tableName. The value is valuePar when one is
        /// given, otherwise it is read from the field by reflection. A nested object, list or
        /// dictionary is written to its own table first, and the parameter then holds that row's
        /// id. insertedAsId, serializedIn and serializationBuilt describe that nested write, and
        /// stay -1, null and BaseType for a plain value or a null.
        /// </summary>
        internal DbParameter AppendRightValueType(object objectToSerialize, Type originalType, string tableName, string fieldName, Type fieldType, bool appendTypeToFieldName, object valuePar, out int insertedAsId, out string serializedIn, out SerializationType serializationBuilt)
        {
            serializationBuilt = SerializationType.BaseType;
            serializedIn = null;
            insertedAsId = -1;

            // With appendTypeToFieldName the type name becomes part of the column name, as in
            // plain object rows; list item columns are passed without it.
            string cleanFieldName = GetColumnName(tableName, fieldName, fieldType, appendTypeToFieldName);

            // The column's first four characters act as its table-type prefix, so the resolved
            // column name must be at least four characters long.
            string tableTypePrefix = cleanFieldName.Substring(0, 4);

            object value = valuePar;
            // A non-null valuePar is used as it is; only a null valuePar makes the field be read
            // from objectToSerialize, and a field that is itself null becomes DBNull below.
            if (value == null)
            {
                value = ReflectionExecuter.Instance.GetFieldValue(originalType, objectToSerialize, fieldName, fieldType);
            }

            if (value == null)
            {
                value = DBNull.Value;
            }
            else
            {
                SerializationType typeFound;
                // A nullable field holding a value is stored as its underlying type.
                Type valueType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
                // Every enum type is renamed to the single name "System.Enum", so that all enums
                // match one case in the value conversion.
                string valueToSerializeTypeName = valueType.FullName;
                if (valueType.IsSubclassOf(typeof(System.Enum)))
                {
                    valueToSerializeTypeName = "System.Enum";
                }
                // The nested table name is worked out before conversion, but it is only used when
                // ExtractValue reports a nested write.
                string tableNameValue = ObjectSerializer.Instance.BuildTableName(value, cleanFieldName, tableTypePrefix);
                // value is passed by ref and can be replaced: a plain value by its storable form,
                // and a nested object by the id of the row it was written to.
                ObjectSerializer.Instance.ExtractValue(cleanFieldName, ref value, tableName, cleanFieldName, ref valueToSerializeTypeName, tableNameValue, out typeFound);
                if (typeFound != SerializationType.BaseType)
                {

                    // The queued foreign key joins this column and the nested table's prefix plus
                    // "Id"; for example, a nested table "Adr_Address" gives the column "Adr_Id".
                    insertedAsId = (int)value;
                    serializedIn = tableNameValue;
                    serializationBuilt = typeFound;
                    var valueTypeTableFkConstraint = new DdlUtility().BuildForeignKey(tableName, cleanFieldName, serializedIn, serializedIn.Substring(0, 4) + "Id");
                    // Foreign keys are only queued as DDL text here, and the Contains check stops
                    // one constraint from being queued again when many rows point at the same
                    // table.
                    if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(valueTypeTableFkConstraint))
                    {
                        ObjectSerializer.Instance.ForeignKeyConstraints.Add(valueTypeTableFkConstraint);
                    }
                }
            }
            // Every value, including numbers and DBNull, is sent as an AnsiString parameter named
            // after the column.
            return ParameterUtility.Instance.GetParameter<DbParameter>(cleanFieldName, DbType.AnsiString, value);
        }

        /// <summary>
        /// The column of tableName that holds the field.
        /// </summary>
        internal string GetColumnName(string tableName, string fieldName, Type fieldType, bool appendTypeToFieldName)
        {
            string cleanFieldName = CleanFieldName(fieldName);
            if (appendTypeToFieldName)
            {
                // Worked example: field "m_items" of type Int32[] becomes "items" plus
                // "Int32Array", and a List`1 field adds "List1". CommandTextBuilder then resolves
                // the result against tableName's columns.
                cleanFieldName += fieldType.Name.Replace("'", "_").Replace("[]", "Array").Replace("`", "");
            }
            return new CommandTextBuilder().GetColumnContainingName(tableName, cleanFieldName);
        }

        /// <summary>
        /// Strips one leading "_" or a leading "m_": "_name" and "m_name" both give "name", while
        /// "__x" gives "_x". fieldName must not be empty, and a name that starts with "m" needs a
        /// second character.
        /// </summary>
        internal string CleanFieldName(string fieldName)
        {
            string cleanFieldName = fieldName;
            if (cleanFieldName[0] == '_')
            {
                return cleanFieldName.Substring(1);
            }
            if (cleanFieldName[0] == 'm' && cleanFieldName[1] == '_')
            {
                cleanFieldName = cleanFieldName.Substring(2);
            }
            return cleanFieldName;
        }

        /// <summary>
        /// Chooses how to store objectToSerialize and returns its id, or -1 for null. The
        /// IDictionary test has to come before the IEnumerable test, because every dictionary is
        /// also enumerable; arrays and lists take the list path, and everything else becomes one
        /// row. generated is true when the object was not yet registered for its table, and
        /// serializationDone tells the caller which kind of table the id points into. Any failure
        /// is rethrown wrapped as "Error in DoSerialize".
        /// </summary>
        internal int DoSerializeInternal(object objectToSerialize, string objectName, string tableToSerialize, string parentTable, string parentField, int parentId, out bool generated, out SerializationType serializationDone)
        {
            const int rowsAffected = -1;
            generated = false;

            try
            {
                serializationDone = SerializationType.BaseType;
                if (objectToSerialize == null)
                {
                    return rowsAffected;
                }
                string foreignKeyConstraint;
                Type originalType = objectToSerialize.GetType();
                if (objectToSerialize.GetType().GetInterface("System.Collections.IDictionary") != null)
                {
                    serializationDone = SerializationType.Dictionary;
                    var dictionaryId = ObjectSerializer.Instance.SerializeDictionary(ObjectSerializer.Instance.SerializedId, ObjectSerializer.Instance.SerializedTypes, objectToSerialize, objectName, originalType, tableToSerialize, parentTable, parentField, out generated);
                    // Joins the parent's column and the dictionary table's prefix-plus-"Id"
                    // column.
                    foreignKeyConstraint = new DdlUtility().BuildForeignKey(parentTable, parentField, tableToSerialize, tableToSerialize.Substring(0, 4) + "Id");
                    if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(foreignKeyConstraint))
                    {
                        ObjectSerializer.Instance.ForeignKeyConstraints.Add(foreignKeyConstraint);
                    }
                    return dictionaryId;
                }
                if (objectToSerialize.GetType().GetInterface("System.Collections.IEnumerable") != null)
                {
                    SerializationType typeFound;
                    int pk = ObjectSerializer.Instance.SerializeEnumerable(ObjectSerializer.Instance.SerializedId, ObjectSerializer.Instance.SerializedTypes, objectToSerialize, objectName, originalType, tableToSerialize, parentTable, parentField, out generated, out typeFound);
                    // For a list, the key targets tableToSerialize plus "Ids", where each list has
                    // its single row, rather than the item table.
                    foreignKeyConstraint = new DdlUtility().BuildForeignKey(parentTable, parentField, tableToSerialize + "Ids", tableToSerialize.Substring(0, 4) + "Id");
                    if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(foreignKeyConstraint))
                    {
                        ObjectSerializer.Instance.ForeignKeyConstraints.Add(foreignKeyConstraint);
                    }
                    serializationDone = SerializationType.Enumerable;
                    return pk;
                }
                int serializedId = ObjectSerializer.Instance.SerializeOther(ObjectSerializer.Instance.SerializedId, ObjectSerializer.Instance.SerializedTypes, objectToSerialize, objectName, originalType, tableToSerialize, parentField, out generated);
                // An object that was already registered returns its existing id with
                // serializationDone left at BaseType, so ExtractValueInternal reports it as a
                // plain value and no new foreign key is queued.
                if (generated)
                {
                    serializationDone = SerializationType.Other;
                }
                return serializedId;


            }
            catch (Exception err)
            {
                throw new ExceptionThrower().CreateException("Error in DoSerialize",
                                                             err);
            }
        }

        /// <summary>
        /// Reads back what DoSerializeInternal wrote: the row with the given id in tableName, as
        /// an object, a list (its item rows by position) or a dictionary (its key and value lists).
        /// An object read once in this call is returned again for the same table and id.
        /// </summary>
        internal object DoDeserializeInternal(object objectId, Type deserializationType, string tableName, Dictionary<string, object> deserialized)
        {
            // A null, DBNull or negative id reads back as null.
            if (objectId == null || objectId == DBNull.Value || DbConvert.Instance.ToInt32(objectId) < 0)
            {
                return null;
            }
            // The cache key pairs the table with the id, for example "Per_Person|3", because ids
            // are only unique within one table.
            string key = tableName + "|" + objectId;
            if (deserialized.TryGetValue(key, out object done))
            {
                return done;
            }
            // The object's row, a dictionary's row, or a list's item rows by position.
            DataTable rows = DataTableUtility.Instance.GetDataTableFromSelect("SELECT * FROM " + tableName + " WHERE " + tableName.Substring(0, 4) + "Id = {0} ORDER BY 2", objectId);
            // A dictionary needs a generic type such as Dictionary<K,V>, whose two type arguments
            // give the key and value array types, and Rows[0] assumes that the dictionary's row
            // exists.
            if (deserializationType.GetInterface("System.Collections.IDictionary") != null)
            {
                // Columns 1 and 2 of the dictionary row hold the ids of its key and value arrays.
                DataRow row = rows.Rows[0];
                Type[] keyValueTypes = deserializationType.GetGenericArguments();
                // Columns 1 and 2 are the key and value columns. Their first four characters go to
                // GenerateTableNameInternal together with "Keys" or "Values" and this table's name
                // after its own four-character prefix.
                string[] fieldNames = SchemaUtility.Instance.Metadata[tableName].FieldNames;
                IList keys = (IList)DoDeserializeInternal(row[1], keyValueTypes[0].MakeArrayType(),
                    GenerateTableNameInternal("Keys" + tableName.Substring(4), keyValueTypes[0].MakeArrayType(), fieldNames[1].Substring(0, 4)), deserialized);
                IList values = (IList)DoDeserializeInternal(row[2], keyValueTypes[1].MakeArrayType(),
                    GenerateTableNameInternal("Values" + tableName.Substring(4), keyValueTypes[1].MakeArrayType(), fieldNames[2].Substring(0, 4)), deserialized);
                var dictionary = (IDictionary)Activator.CreateInstance(deserializationType);
                // Keys and values are paired by position, the order in which ExtractKeysValues
                // copied them. The dictionary is cached only after it is filled.
                for (int i = 0; i < keys.Count; i++)
                {
                    dictionary[keys[i]] = values[i];
                }
                return deserialized[key] = dictionary;
            }
            // This branch comes before the row-count check, so a list with no item rows reads back
            // as an empty collection, not as null.
            if (deserializationType.GetInterface("System.Collections.IEnumerable") != null)
            {
                // Item rows are (list id, position, value); the value column names a nested table.
                Type elementType = deserializationType.IsArray ? deserializationType.GetElementType() : deserializationType.GetGenericArguments()[0];
                string valueField = SchemaUtility.Instance.Metadata[tableName].FieldNames[2];
                // Arrays cannot grow, so their items are gathered in an ArrayList and copied into
                // an array of the element type at the end. Any other list type must have a
                // parameterless constructor and implement IList.
                IList items = deserializationType.IsArray ? new ArrayList() : (IList)Activator.CreateInstance(deserializationType);
                foreach (DataRow item in rows.Rows)
                {
                    // Column 2 of each row holds the value or a nested id, and ReadValue uses the
                    // value column's name to find a nested table.
                    items.Add(ReadValue(item[2], elementType, valueField, deserialized));
                }
                return deserialized[key] = deserializationType.IsArray ? ((ArrayList)items).ToArray(elementType) : items;
            }
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            // The true argument allows a non-public parameterless constructor to be used.
            object result = Activator.CreateInstance(deserializationType, true);
            // The instance is cached before its fields are read, so a reference back to it, direct
            // or through a cycle, gets this same instance instead of recursing without end.
            deserialized[key] = result;
            // The GetAllFields arguments and the type-suffixed column names are the same as in
            // SerializeOtherInternal, so each field finds the column it was written to.
            foreach (FieldInfo field in ReflectionHelper.Instance.GetAllFields(deserializationType, true, true, true, false))
            {
                string column = GetColumnName(tableName, field.Name, field.FieldType, true);
                field.SetValue(result, ReadValue(rows.Rows[0][column], field.FieldType, column, deserialized));
            }
            return result;
        }

        /// <summary>
        /// The inverse of ExtractValueInternal for one stored value.
        /// </summary>
        private object ReadValue(object value, Type type, string fieldName, Dictionary<string, object> deserialized)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            // A nullable field is converted as its underlying type, and the boxed result can be
            // assigned to the nullable field.
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (valueType == typeof(Color))
            {
                // A color is stored as its ARGB integer.
                return Color.FromArgb(DbConvert.Instance.ToInt32(value));
            }
            if (valueType == typeof(bool))
            {
                // A bool is stored as a number, and any non-zero value reads as true.
                return DbConvert.Instance.ToInt32(value) != 0;
            }
            if (valueType.IsEnum)
            {
                // Stored as "Full.Type.Name.Member", or members joined by "|".
                string prefix = valueType.FullName + ".";
                // Worked example for a flags enum My.Opts: "My.Opts.A|My.Opts.B" becomes
                // "My.Opts.A,My.Opts.B", then "A,B" once the type prefix is removed, and
                // Enum.Parse combines the two members.
                return Enum.Parse(valueType, string.Join(",", DbConvert.Instance.ToString(value).Split('|')).Replace(prefix, ""));
            }
            if (valueType == typeof(Type))
            {
                // Type.GetType resolves the stored type name and returns null for a name it cannot
                // find.
                return Type.GetType(DbConvert.Instance.ToString(value));
            }
            if (valueType == typeof(string) || valueType.IsPrimitive || valueType == typeof(decimal) || valueType == typeof(DateTime))
            {
                // Text, numbers and dates are converted with the invariant culture, so the result
                // does not depend on the server's regional settings.
                return Convert.ChangeType(value, valueType, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Anything else is a nested object, list or dictionary. The column value is its id,
            // and the nested table name comes from the column name with its first four characters
            // stripped off as the prefix.
            return DoDeserializeInternal(value, type, GenerateTableNameInternal(fieldName, type, fieldName.Substring(0, 4)), deserialized);
        }

        /// <summary>
        /// Creates the per-table id map on first use. Every lookup of SerializedId[tableName] in
        /// this class comes after a call to this method.
        /// </summary>
        internal void EnsureSerializationId(string tableName)
        {
            if (!ObjectSerializer.Instance.SerializedId.ContainsKey(tableName))
            {
                ObjectSerializer.Instance.SerializedId.Add(tableName, new Dictionary<object, int>());
            }
        }

        /// <summary>
        /// Copies a dictionary's keys and values into two arrays of the same length and order.
        /// IDictionary returns Keys and Values in matching order, so index i in both arrays belongs
        /// to one entry. The table-name and foreign-key outputs are set to null here, and
        /// SerializeDictionaryInternak fills fkKey and fkValue itself.
        /// </summary>
        internal void ExtractKeysValues(ICollection keys, ICollection values, out string keyTableName, out string valueTableName, out string fkKey, out string fkValue, out Array keyElements, out Array valueElements)
        {

            IEnumerator keyEnumerator = keys.GetEnumerator();
            IEnumerator valueEnumerator = values.GetEnumerator();
            keyTableName = null;
            valueTableName = null;
            valueElements = null;
            keyElements = null;
            fkKey = null;
            fkValue = null;
            if (keys.Count > 0)
            {
                // Both enumerators now sit on their first entry. The loop advances them together,
                // so the do-while handles that first entry without another MoveNext.
                keyEnumerator.MoveNext();
                valueEnumerator.MoveNext();
                if (keyEnumerator.Current != null)
                {
                    // The element type is taken from the first entry, and for the values from the first
                    // one that is not null. A later entry of a type that cannot be assigned to it
                    // makes SetValue throw. If the first key is null, neither array is built.
                    keyElements = Array.CreateInstance(keyEnumerator.Current.GetType(), keys.Count);
                    valueElements = Array.CreateInstance(values.Cast<object>().FirstOrDefault(value => value != null)?.GetType() ?? typeof(object), values.Count);
                }
                bool hasMore;
                int indexer = 0;
                do
                {
                    if (keyElements != null)
                    {
                        keyElements.SetValue(keyEnumerator.Current, indexer);
                    }
                    if (valueElements != null)
                    {
                        valueElements.SetValue(valueEnumerator.Current, indexer);
                    }
                    indexer++;
                    hasMore = keyEnumerator.MoveNext();
                    valueEnumerator.MoveNext();

                }
                while (hasMore);
            }
            else
            {
                // With no entries both arrays are empty object arrays, and
                // PrepareforDictionaryContentSerialization then falls back to object for both
                // types.
                keyElements = new object[0];
                valueElements = new object[0];
            }

        }

        /// <summary>
        /// Converts one non-null field value, in place, into what its column stores, and returns
        /// the kind of nested write done: BaseType means the value is stored in the column itself.
        /// A typeName of "System.Object" is first replaced by the runtime type name, so an
        /// object-typed field is handled by what it actually holds.
        /// </summary>
        internal SerializationType ExtractValueInternal(string objectName, ref object value, string parentTable, string parentField, ref string typeName, string tableName)
        {
            SerializationType nestingSerialization = SerializationType.BaseType;
            if (typeName == "System.Object")
            {
                typeName = value.GetType().FullName;
            }
            // Color is tested on the value itself, before the type name is checked, so a color is
            // stored as its ARGB integer whatever declared type led here.
            if (value is Color)
            {
                //color support
                value = ((Color)value).ToArgb();
            }
            else if (typeName == "System.Boolean")
            {
                //Boolean : SQL uses 0 to 1
                value = Math.Abs(DbConvert.Instance.ToInt32(value));
            }
            else if (!(typeName == "System.Int32" || typeName == "System.Int16" ||
                       typeName == "System.Int64" || typeName == "System.Single" ||
                       typeName == "System.Double" || typeName == "System.Decimal" ||
                       typeName == "System.DateTime"))
            {

                // Besides Boolean and the seven numeric and date names above, enums, Unit and Type
                // are converted here and strings pass unchanged; any other type name is written as
                // a nested object.
                if (typeName == "System.Enum")
                {
                    value = new EnumTypeToString().DoItFull((System.Enum)value);
                }
                else if (typeName == "System.Web.UI.WebControls.Unit")
                {
                    value = value.ToString();
                }
                else if (typeName == "System.Type")
                {
                    value = value?? value;
                }
                else if (typeName != "System.String")
                {
                    SerializationType embedded;
                    // DoSerialize writes the nested value to tableName and returns its id, which
                    // replaces value as the column's content.
                    value = ObjectSerializer.Instance.DoSerialize(value, objectName, tableName, parentTable, parentField, 1, out _, out embedded);
                    // A negative id reported with a nested kind is stored as DBNull and reported
                    // as BaseType, so the caller queues no foreign key for it.
                    if (DbConvert.Instance.ToInt32(value) < 0 && embedded != SerializationType.BaseType)
                    {
                        value = DBNull.Value;
                        nestingSerialization = SerializationType.BaseType;
                    }
                    else
                    {
                        nestingSerialization = embedded;
                    }
                }
            }
            return nestingSerialization;
        }

        /// <summary>
        /// Builds a nested table name. parentFieldPrefix is removed from the front of objectName
        /// when it matches, and the rest goes through ExtractInversName, whose result is preceded
        /// by a prefix made from it and an underscore. objectName must be at least as long as
        /// parentFieldPrefix, and other code here treats a table's first four characters as its
        /// prefix.
        /// </summary>
        internal string GenerateTableNameInternal(string objectName, Type originalType, string parentFieldPrefix)
        {
            string cleanObjectName = objectName;
            if (parentFieldPrefix != null && cleanObjectName.Substring(0, parentFieldPrefix.Length) == parentFieldPrefix)
            {
                cleanObjectName = cleanObjectName.Substring(parentFieldPrefix.Length);
            }
            return StringHelper.PrefixFromName(SerializationUtility.ExtractInversName(originalType, cleanObjectName), 3) + "_" +
                          SerializationUtility.ExtractInversName(originalType, cleanObjectName);
        }

        /// <summary>
        /// Joins the field names with ", ": fields A, B and C give "A, B, C", and an empty list
        /// gives an empty string.
        /// </summary>
        internal string GetFields(List<TableField> tableFields)
        {
            string fields = "";
            for (int i = 0; i < tableFields.Count; i++)
            {
                fields += tableFields[i].FieldName;
                if (i != tableFields.Count - 1)
                {
                    fields += ", ";
                }
            }
            return fields;
        }

        /// <summary>
        /// Joins only the fields at the given indexes: indexes {1, 2} over A, B and C give "B, C".
        /// With no indexes, the first field alone is returned.
        /// </summary>
        internal string GetFields(TableField[] tableFields, int[] fieldIndexes)
        {
            string fields = "";

            if (fieldIndexes == null || fieldIndexes.Length == 0)
            {
                return tableFields[0].FieldName;
            }
            for (int i = 0; i < fieldIndexes.Length; i++)
            {
                fields += tableFields[fieldIndexes[i]].FieldName;
                if (i != fieldIndexes.Length - 1)
                {
                    fields += ", ";
                }
            }
            return fields;
        }

        /// <summary>
        /// Gives each object a per-table id that stays the same once assigned. A new id is one more
        /// than the number of objects of the same runtime type already registered for the table,
        /// and above the highest id the table holds or this memory has given; with two Foo objects
        /// registered in an empty table, the third gets 3. Lookup uses the object's Equals and
        /// GetHashCode, so equal values share one id.
        /// </summary>
        internal int GetNextObjectSerializationIdInternal(object objectToSerialize,
                                                          string tableName)
        {
            // The per-table map must exist before the ContainsKey lookup below.
            EnsureSerializationId(tableName);
            if (!ObjectSerializer.Instance.SerializedId[tableName].ContainsKey(objectToSerialize))
            {
                int settingId = 1;
                if (ObjectSerializer.Instance.SerializedId[tableName].Values.Count > 0)
                {
                    var serializedIds =
                        ObjectSerializer.Instance.SerializedId[tableName];
                    var elements =
                        (IEnumerator)
                        ObjectSerializer.Instance.SerializedId[tableName].
                            Keys.GetEnumerator();
                    elements.MoveNext();
                    int result = 0;
                    // The foreach and the manual enumerator walk the same keys in step, so
                    // objectType is always the key the foreach is on.
                    foreach (object key in serializedIds.Keys)
                    {
                        object objectType = elements.Current;
                        if (objectType != null && objectType.GetType().FullName == objectToSerialize.GetType().FullName)
                        {
                            result++;
                        }
                        elements.MoveNext();
                    }



                    settingId = result + 1;
                }
                // Ids go on from those that earlier calls stored in the table, or in a list's
                // "Ids" table, which also holds empty lists, and from those given here to objects
                // whose rows are not written yet.
                if (SchemaUtility.Instance.CheckTableExistance(tableName))
                {
                    // When the table exists, the MAX of its id column is also taken into account,
                    // read from the "Ids" table when there is one. Worked example: with ids 1 and
                    // 2 already given here for two Foo objects and a stored MAX of 7, a new Foo
                    // gets max(3, 1 + max(2, 7)) = 8.
                    string idTable = SchemaUtility.Instance.CheckTableExistance(tableName + "Ids") ? tableName + "Ids" : tableName;
                    settingId = Math.Max(settingId, 1 + Math.Max(ObjectSerializer.Instance.SerializedId[tableName].Values.DefaultIfEmpty(0).Max(),
                        DbConvert.Instance.ToInt32(ScalarUtility.Instance.GetScalar<object>("SELECT MAX(" + tableName.Substring(0, 4) + "Id) FROM " + idTable))));
                }

                ObjectSerializer.Instance.SerializedId[tableName].Add(objectToSerialize,
                                                                      settingId);
            }
            return ObjectSerializer.Instance.SerializedId[tableName][objectToSerialize];
        }

        /// <summary>
        /// Queues one foreign key between tableName's first field and parentTable's key column, and
        /// returns its DDL text. With no parent table or no key column, nothing is queued and the
        /// empty string is returned. inversFk swaps which side is passed first to BuildForeignKey.
        /// </summary>
        internal string MakeForeignKeyInternal(string tableName, string parentTable, string parentTablePrimaryKeyField, string tableType, string parentTableType, TableField[] tableFields, bool inversFk)
        {
            var fk = "";
            if (parentTable != null && parentTablePrimaryKeyField != null)
            {
                if (inversFk)
                {
                    fk = new DdlUtility().BuildForeignKey(parentTable,
                                                          parentTablePrimaryKeyField,
                                                          tableName, tableFields[0].FieldName);

                }
                else
                {
                    fk = new DdlUtility().BuildForeignKey(tableName, tableFields[0].FieldName,
                                                          parentTable,
                                                          parentTablePrimaryKeyField);

                }
                if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(fk))
                {
                    ObjectSerializer.Instance.ForeignKeyConstraints.Add(fk);
                }
            }
            return fk;
        }

        /// <summary>
        /// Adds one unique constraint covering all uniqueFields. If any of those fields already has
        /// a unique key, the method returns without running the DDL, and a failure while running it
        /// is written to the trace and not rethrown.
        /// </summary>
        internal void MakeUniqueConstraint(string tableName, List<TableField> uniqueFields)
        {
            if (uniqueFields == null || uniqueFields.Count == 0)
            {
                return;
            }
            string fieldsName = GetFields(uniqueFields);
            string uniqueConstraint = new DdlUtility().BuildUniqueConstraint(tableName, fieldsName);
            foreach (TableField fieldName in uniqueFields)
            {
                if (SchemaUtility.Instance.CheckUniqueKeyExistance(tableName, fieldName.FieldName))
                {
                    return;
                }
            }
            try
            {
                SetUtility.Instance.SetData(uniqueConstraint);
            }
            catch (Exception err)
            {
                Trace.Write(err);
            }
        }

        /// <summary>
        /// Works like the list overload but over the fields at uniquekeyIndexes.
        /// SerializeDictionaryInternak calls it once per index, which gives the key column and the
        /// value column separate constraints.
        /// </summary>
        internal void MakeUniqueConstraint(string tableName, TableField[] tableFields, params int[] uniquekeyIndexes)
        {
            string fieldsName = GetFields(tableFields, uniquekeyIndexes);
            string uniqueConstraint = new DdlUtility().BuildUniqueConstraint(tableName, fieldsName);
            foreach (int i in uniquekeyIndexes)
            {
                if (SchemaUtility.Instance.CheckUniqueKeyExistance(tableName, tableFields[i].FieldName))
                {
                    return;
                }
            }
            try
            {
                SetUtility.Instance.SetData(uniqueConstraint);
            }
            catch (Exception err)
            {
                Trace.Write(err);
            }
        }

        /// <summary>
        /// Decides the key and value types, and their column prefixes, for a dictionary table. The
        /// first dictionary stored in a table fixes these types in KeyTypes and ValueTypes, and
        /// every later dictionary in that table reuses them whatever its own entries hold. With no
        /// entries, both types default to object.
        /// </summary>
        internal void PrepareforDictionaryContentSerialization(string tableName, Array keyElements, Array valueElements, out Type keyType, out Type valueType, out string keyPrefix, out string valuePrefix)
        {
            if (keyElements != null && keyElements.Length > 0)
            {                //any object: we use the element class name
                if (ObjectSerializer.Instance.KeyTypes.ContainsKey(tableName))
                {
                    keyType = ObjectSerializer.Instance.KeyTypes[tableName];
                }
                else
                {
                    // The key type is the runtime type of the first key, the same type keyElements
                    // was created with.
                    keyType = keyElements.GetValue(0).GetType();
                    ObjectSerializer.Instance.KeyTypes.Add(tableName, keyType);
                }
                keyPrefix = StringHelper.PrefixFromName(SerializationUtility.ExtractInversName(keyType, "Key"), 3) + "_";
                if (ObjectSerializer.Instance.ValueTypes.ContainsKey(tableName))
                {
                    valueType = ObjectSerializer.Instance.ValueTypes[tableName];
                }
                else
                {
                    // The array's own type, as the first value may be null.
                    valueType = valueElements.GetType().GetElementType();
                    ObjectSerializer.Instance.ValueTypes.Add(tableName, valueType);
                }
                valuePrefix = StringHelper.PrefixFromName(SerializationUtility.ExtractInversName(valueType, "Value"), 3) + "_";
            }
            else
            {
                if (ObjectSerializer.Instance.KeyTypes.ContainsKey(tableName))
                {
                    keyType = ObjectSerializer.Instance.KeyTypes[tableName];
                }
                else
                {
                    keyType = typeof(object);
                    ObjectSerializer.Instance.KeyTypes.Add(tableName, keyType);
                }
                keyPrefix = StringHelper.PrefixFromName(SerializationUtility.ExtractInversName(keyType, "Key"), 3) + "_";
                if (ObjectSerializer.Instance.ValueTypes.ContainsKey(tableName))
                {
                    valueType = ObjectSerializer.Instance.ValueTypes[tableName];
                }
                else
                {
                    valueType = typeof(object);
                    ObjectSerializer.Instance.ValueTypes.Add(tableName, valueType);
                }
                valuePrefix = StringHelper.PrefixFromName(SerializationUtility.ExtractInversName(valueType, "Value"), 3) + "_";
            }
        }

        /// <summary>
        /// Writes a dictionary as one row: its id, the id of a list of its keys and the id of a
        /// list of its values. It returns the existing id for an object already registered and -1
        /// for a dictionary with no entries, and wraps any failure as "Error in
        /// SerializeDisctionay".
        /// </summary>
        internal int SerializeDictionaryInternak(
            Dictionary<string,
            Dictionary<object, int>> serializedId,
            List<string> serializedTypes,
            object objectToSerialize, string objectName, Type originalType, string tableName,
            string parentTable,
            string parentField, out bool generated)
        {
            generated = false;
            EnsureSerializationId(tableName);
            if (serializedId[tableName].ContainsKey(objectToSerialize))
            {
                return serializedId[tableName][objectToSerialize];
            }
            int serialized;
            try
            {
                generated = true;
                int pk = ObjectSerializer.Instance.GetNextObjectSerializationId(objectToSerialize,
                                                                                tableName);
                var stringBuilder = new
                    StringBuilder();
                var keys = ((IDictionary)objectToSerialize).Keys;
                var values = ((IDictionary)objectToSerialize).Values;
                if (keys.Count == 0)
                {
                    return -1;
                }
                string keyTableName, valueTableName, fkKey, fkValue;
                Array keyElements, valueElements;
                // keyElements and valueElements are new arrays on every call, and arrays compare
                // by reference, so they never match a SerializedId entry; each dictionary write
                // stores its own key and value lists.
                ExtractKeysValues(keys, values, out keyTableName, out valueTableName, out fkKey, out fkValue, out keyElements, out valueElements);
                var tableTypePrefix = tableName.Substring(0, 4);
                Type keyType;
                Type valueType;
                string keyPrefix, valuePrefix;
                PrepareforDictionaryContentSerialization(tableName, keyElements, valueElements,
                    out keyType, out valueType,
                    out keyPrefix, out valuePrefix);
                // Judged by the insert and lookups below, dictionaryTable[0] is the id column, [1]
                // the key-list column and [2] the value-list column.
                var dictionaryTable = BuildHelper.Instance.BuildGenericDictionary(tableTypePrefix, keyPrefix, valuePrefix);
                // Constraints are made only for the first dictionary written to this table, and
                // the unique constraints go on the key column and the value column separately.
                if (!serializedTypes.Contains(tableName))
                {
                    ObjectSerializer.Instance.MakeConstraints(tableName, parentTable, parentField, originalType.FullName,
                                                              null,
                                                              dictionaryTable, true, 0);
                    MakeUniqueConstraint(tableName, dictionaryTable, 1);
                    MakeUniqueConstraint(tableName, dictionaryTable, 2);
                }

                // The key and value lists go to tables named from "Keys" or "Values" plus this
                // table's name after its four-character prefix, with the column's prefix passed
                // along.
                fkKey = ObjectSerializer.Instance.BuildTableName(keyElements, "Keys" + tableName.Substring(4), dictionaryTable[1].FieldName.Substring(0, 4));
                fkValue = ObjectSerializer.Instance.BuildTableName(valueElements, "Values" + tableName.Substring(4), dictionaryTable[2].FieldName.Substring(0, 4));
                SerializationType keyTypeSerialized, valueTypeSerialized;
                
                // The key list and the value list are written before the dictionary row, so that
                // their ids can be stored in columns 1 and 2.
                int pkSerializedKey = ObjectSerializer.Instance.DoSerialize(keyElements, "Keys" + objectName + tableName.Substring(4),
                                                                            fkKey,
                                                                            tableName,
                                                                            dictionaryTable[1].FieldName, pk,
                                                                            out _, out keyTypeSerialized);
                int pkSerializedValue = ObjectSerializer.Instance.DoSerialize(valueElements,
                                                                              "Values" + tableName.Substring(4),
                                                                              fkValue,
                                                                              tableName,
                                                                              dictionaryTable[2].FieldName, pk,
                                                                              out _,
                                                                              out valueTypeSerialized);
                
                // The existence check and the insert each get their own parameter object for the
                // key-list id; keyTypeParamNull serves only the check.
                DbParameter keyTypeParam = ParameterUtility.Instance.GetParameter<DbParameter>(dictionaryTable[1].FieldName, DbType.AnsiString, pkSerializedKey);
                DbParameter keyTypeParamNull = ParameterUtility.Instance.GetParameter<DbParameter>(dictionaryTable[1].FieldName, DbType.AnsiString, pkSerializedKey);
                DbParameter valueTypeParam = ParameterUtility.Instance.GetParameter<DbParameter>(dictionaryTable[2].FieldName, DbType.AnsiString, pkSerializedValue);
                // The key and value rows are written before the dictionary row, so the keys that
                // link them are those DoSerialize queues from the dictionary row to them.
                if (!serializedTypes.Contains(tableName))
                {
                    serializedTypes.Add(tableName);
                }
                // If a row with this dictionary id and this key-list id is already present, the
                // dictionary counts as stored and the insert is skipped.
                object check = ScalarUtility.Instance.GetScalar<object>("SELECT " + dictionaryTable[1].FieldName + " FROM " + tableName + " WHERE " + dictionaryTable[0].FieldName + "=" + pk + " AND " + dictionaryTable[1].FieldName + "=" + keyTypeParamNull.ParameterName, keyTypeParamNull);

                if (check == null || check == DBNull.Value)
                {
                    // The values follow the table's column order: id, key-list id, value-list id.
                    stringBuilder.Append("INSERT INTO " + tableName + " VALUES (" + pk + ", " + keyTypeParam.ParameterName + ", " + valueTypeParam.ParameterName);
                    stringBuilder.Append(")");
                    SetUtility.Instance.SetData(stringBuilder.ToString(), keyTypeParam, valueTypeParam);
                }


                // SerializedObjects collects every object written, while SerializedId maps each
                // object to its id per table.
                ObjectSerializer.Instance.SerializedObjects.Add(objectToSerialize);
                serialized = pk;
            }
            catch (Exception err)
            {
                throw new ExceptionThrower().CreateException("Error in SerializeDisctionay",
                                                             err);
            }
            return serialized;
        }

        /// <summary>
        /// Writes a list to two tables: originalTableName plus "Ids" holds one row per list, and
        /// originalTableName holds one row per non-null item as (list id, position counted from 1,
        /// value). It returns the list's id, the existing one when the list is already registered,
        /// and serializedDone reports the kind of the last item's nested write. Failures are
        /// wrapped as "Error in SerializeEnumerable".
        /// </summary>
        internal int SerializeEnumerableInternal(Dictionary<string, Dictionary<object, int>> serializedId, List<string> serializedTables, object objectToSerialize, string objectName, Type originalType, string originalTableName, string parentTable, string parentField, out bool generated, out SerializationType serializedDone)
        {
            serializedDone = SerializationType.BaseType;
            generated = false;

            EnsureSerializationId(originalTableName);
            if (serializedId[originalTableName].ContainsKey(objectToSerialize))
            {
                return serializedId[originalTableName][objectToSerialize];
            }
            int serialized;
            try
            {
                generated = true;
                var elements = ((IEnumerable)objectToSerialize).GetEnumerator();

                int j = 0;
                TableField[] listFields = null;
                TableField[] listFieldsIds = null;
                bool nullable;
                if (elements.MoveNext())
                {
                    do
                    {
                        // j counts the items written, so this setup repeats until the first
                        // non-null item. Leading nulls leave listFields null and are skipped, and
                        // the table layout comes from the first non-null item's runtime type.
                        if (j == 0)
                        {
                            if (elements.Current != null) listFields = BuildHelper.Instance.BuildDatabaseCollection(originalTableName, "Item" + objectName, elements.Current.GetType(), out nullable);
                            listFieldsIds = BuildHelper.Instance.BuildDatabaseCollectionIds(originalTableName + "Ids");
                            if (!serializedTables.Contains(originalTableName))
                            {
                                if (elements.Current != null) ObjectSerializer.Instance.MakeConstraintsNoForeignKeys(originalTableName, elements.Current.GetType().FullName, listFields, 0, 1);
                                if (elements.Current != null) ObjectSerializer.Instance.MakeConstraintsNoForeignKeys(originalTableName + "Ids", elements.Current.GetType().FullName, listFieldsIds, 0);
                            }
                        }
                        // Null items are not stored and take no position, so they are missing from
                        // the list when it is read back.
                        if (listFields != null)
                            if (elements.Current != null)
                            {
                                int listId;

                                // The item is written the way a field is: a plain value becomes
                                // the parameter, and a nested object is written to its own table
                                // first so the parameter holds its id. The out id is overwritten
                                // by the list's own id just below.
                                DbParameter parameter = AppendRightValueType(objectToSerialize, originalType, originalTableName, listFields[2].FieldName, elements.Current.GetType(), false, elements.Current, out listId, out _, out serializedDone);
                                if (j == 0)
                                {
                                    //first row gets fk ids : ids can be added only after they has been inserted for ensuring existence of pointed row
                                    if (!serializedTables.Contains(originalTableName))
                                    {
                                        // Items reference the Ids table's id column, and the
                                        // parent's field is linked to the Ids table with inversFk
                                        // set to true.
                                        ObjectSerializer.Instance.MakeForeignKey(originalTableName, originalTableName + "Ids",
                                                                                 listFieldsIds[0].FieldName, null,
                                                                                 elements.Current.GetType().FullName,
                                                                                 listFields, false);
                                        ObjectSerializer.Instance.MakeForeignKey(originalTableName + "Ids", parentTable,
                                                                                 parentField, null,
                                                                                 elements.Current.GetType().FullName,
                                                                                 listFieldsIds, true);
                                    }
                                    // From here the table counts as set up, so a later list in the
                                    // same table skips the constraints and foreign keys.
                                    serializedTables.Add(originalTableName);
                                }

                                // Every item asks for the list's id; after the first call it is
                                // the registered one, so all rows of one list share it.
                                listId = ObjectSerializer.Instance.GetNextObjectSerializationId(objectToSerialize, originalTableName);
                                // The Ids row is inserted with the first item, before that item's
                                // own row.
                                if (j == 0)
                                {
                                    SetUtility.Instance.SetData("INSERT INTO " + originalTableName + "Ids VALUES (" +
                                                                listId + ")");
                                }
                                j++;
                                // Worked example: a list with id 4 holding "a", null, "b" writes
                                // Ids row 4 and the item rows (4, 1, "a") and (4, 2, "b").
                                SetUtility.Instance.SetData("INSERT INTO " + originalTableName + " VALUES (" + listId + ", " + j + ", " + parameter.ParameterName + ")", parameter);
                            }
                        // Every item, null ones included, is added to SerializedObjects.
                        ObjectSerializer.Instance.SerializedObjects.Add(elements.Current);
                    }
                    while (elements.MoveNext());
                    ObjectSerializer.Instance.SerializedObjects.Add(objectToSerialize);
                }
                else
                {

                    // An empty list still creates its tables with object-typed items. It writes
                    // only its own row in "Ids", which its parent references.
                    listFields = BuildHelper.Instance.BuildDatabaseCollection(originalTableName, "Item" + objectName, typeof(object), out nullable);
                    listFieldsIds = BuildHelper.Instance.BuildDatabaseCollectionIds(originalTableName + "Ids");
                    if (!serializedTables.Contains(originalTableName))
                    {
                        ObjectSerializer.Instance.MakeConstraintsNoForeignKeys(originalTableName, typeof(object).FullName, listFields, 0, 1);
                        ObjectSerializer.Instance.MakeConstraintsNoForeignKeys(originalTableName + "Ids", typeof(object).FullName, listFieldsIds, 0);
                    }
                    if (!serializedTables.Contains(originalTableName))
                    {
                        ObjectSerializer.Instance.MakeForeignKey(originalTableName, originalTableName + "Ids",
                                                                        listFieldsIds[0].FieldName, null,
                                                                        typeof(object).FullName,
                                                                        listFields, false);
                        ObjectSerializer.Instance.MakeForeignKey(originalTableName + "Ids", parentTable,
                                                                        parentField, null,
                                                                        typeof(object).FullName,
                                                                        listFieldsIds, true);
                    }
                    serializedTables.Add(originalTableName);

                    DbParameter idParameter = ParameterUtility.Instance.GetParameter<DbParameter>(listFieldsIds[0].FieldName, DbType.Int32, ObjectSerializer.Instance.GetNextObjectSerializationId(objectToSerialize, originalTableName));
                    SetUtility.Instance.SetData("INSERT INTO " + originalTableName + "Ids VALUES (" + idParameter.ParameterName + ")", idParameter);
                    ObjectSerializer.Instance.SerializedObjects.Add(objectToSerialize);
                }
                // The id is looked up again for the return value; a list holding only nulls wrote
                // no rows and gets its id at this point.
                serialized = ObjectSerializer.Instance.GetNextObjectSerializationId(objectToSerialize, originalTableName);
            }
            catch (Exception err)
            {
                throw new ExceptionThrower().CreateException("Error in SerializeEnumerable",
                                                             err);
            }
            return serialized;
        }

        /// <summary>
        /// Writes a plain object as one row: its id followed by one column per field, with nested
        /// values written to their own tables first. It returns the registered id for an object
        /// already written and wraps failures as "Error in SerializeOther".
        /// </summary>
        internal int SerializeOtherInternal(Dictionary<string, Dictionary<object, int>> serializedId, List<string> serializedTypes, object objectToSerialize, string objectName, Type originalType, string tableName, string parentField, out bool generated)
        {
            string parentFieldNorm = null;
            if (parentField != null)
            {
                // Only the parent field's four-character prefix is passed on to table creation.
                parentFieldNorm = parentField.Substring(0, 4);
            }
            generated = false;

            var tableTypePrefix = tableName.Substring(0, 4);
            EnsureSerializationId(tableName);
            if (serializedId[tableName].ContainsKey(objectToSerialize))
            {
                return serializedId[tableName][objectToSerialize];
            }
            int result;
            try
            {
                generated = true;
                int pk = ObjectSerializer.Instance.GetNextObjectSerializationId(objectToSerialize,
                                                                                tableName);
                var stringBuilder = new
                    StringBuilder();

                // Tables are created when the type's extracted name for this object name is not
                // yet in serializedTypes.
                if (!serializedTypes.Contains(SerializationUtility.ExtractName(originalType, objectName)))
                {
                    //Construct tables on db
                    ClassSerializer.Instance.DoCreateSerializationTables(originalType, objectName, parentFieldNorm, tableName);
                }
                // The column list is not known until every parameter exists, so "{0}" holds its
                // place and string.Format fills it in at the end.
                stringBuilder.Append("INSERT INTO " + tableName + "{0}" + " VALUES (" +
                                     pk + ", ");
                MemberInfo[] fields = ReflectionHelper.Instance.GetAllFields(originalType, true, true,
                    true, false);
                int insertedId;
                SerializationType fieldSerializationType;
                DbParameter[] allDbParameters = new DbParameter[fields.Length];
                var fieldNames = new StringBuilder();
                fieldNames.Append("(");
                // The column list starts with the id column, which is the table prefix plus "Id",
                // for example "Per_Id" for table "Per_Person".
                fieldNames.Append(tableTypePrefix + "Id, ");

                for (int i = 0; i < fields.Length; i++)
                {
                    string fieldEmbeddedType;
                    
                    FieldInfo field = (FieldInfo)fields[i];
                    // Fields are written in GetAllFields order with the type name in each column
                    // name, and any nested values are inserted here, before this object's row.
                    allDbParameters[i] = AppendRightValueType(objectToSerialize, originalType, tableName, field.Name, field.FieldType, true, null, out insertedId, out fieldEmbeddedType, out fieldSerializationType);
                    if (fieldEmbeddedType != null)
                    {
                        string fk;
                        // A list field gets a foreign key from the list's table to this table's
                        // column, with BuildForeignKey arguments in the opposite order from the
                        // other nested kinds, which join this column to the nested table's id.
                        if (fieldSerializationType == SerializationType.Enumerable)
                        {
                            fk = new DdlUtility().BuildForeignKey(fieldEmbeddedType, fieldEmbeddedType.Substring(0, 4) + "Id",
                                                                  tableName,
                                                                  allDbParameters[i].SourceColumn);
                        }
                        else
                        {
                            fk = new DdlUtility().BuildForeignKey(tableName, allDbParameters[i].SourceColumn, fieldEmbeddedType, fieldEmbeddedType.Substring(0, 4) + "Id");
                        }

                        if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(fk))
                        {
                            ObjectSerializer.Instance.ForeignKeyConstraints.Add(fk);
                        }
                    }
                    stringBuilder.Append(allDbParameters[i].ParameterName);
                    stringBuilder.Append(i != fields.Length - 1 ? ", " : ")");
                    fieldNames.Append(allDbParameters[i].SourceColumn);
                    fieldNames.Append(i != allDbParameters.Length - 1 ? ", " : ")");
                }
                // Worked example: object 5 in Per_Person with two fields runs INSERT INTO
                // Per_Person(Per_Id, first column, second column) VALUES (5, first parameter,
                // second parameter), using each parameter's SourceColumn and ParameterName.
                SetUtility.Instance.SetDataWithDbParameters(string.Format(stringBuilder.ToString(), fieldNames), allDbParameters);
                ObjectSerializer.Instance.SerializedObjects.Add(objectToSerialize);
                result = pk;
            }
            catch (Exception err)
            {
                throw new ExceptionThrower().CreateException("Error in SerializeOther",
                                                             err);
            }
            return result;
        }
    }
}
