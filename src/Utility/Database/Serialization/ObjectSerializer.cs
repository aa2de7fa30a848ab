using System;
using System.Collections.Generic;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Internals.Database.Utility.Serialization;
using DataAccessLibrary.Model.Enums;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Interfaces.Database.Serialization;

namespace DataAccessLibrary.Utility.Database.Serialization
{
    ///<summary>
    ///Serializes and desearilizes an objct into a database table.
    ///</summary>
    public class ObjectSerializer : IObjectSerializer
    {
        #region Singleton

        /// <summary>
        /// Private, so Instance is the only object. All memory below lives in
        /// ObjectSerializerInternal.Instance and is shared by every caller in the process.
        /// </summary>
        private ObjectSerializer() { }
        public static IObjectSerializer Instance { get; } = new ObjectSerializer();

        #endregion

        ///<summary>
        ///Returns a list containing the constraints to be created.
        ///</summary>
        public List<string> ForeignKeyConstraints => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ForeignKeyConstraints ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ForeignKeyConstraints = new List<string>());

        /// <summary>
        /// Each memory property creates its store on first read. After ResetSerialization sets a
        /// store to null, the next read returns a fresh empty one rather than null.
        /// </summary>
        public Dictionary<string, Type> KeyTypes { get => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.KeyTypes ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.KeyTypes = new Dictionary<string, Type>()); set => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.KeyTypes = value; }

        /// <summary>
        /// The inner map goes from an already serialized object to its id, so that object can reuse
        /// the id instead of being inserted again.
        /// </summary>
        public Dictionary<string, Dictionary<object, int>> SerializedId { get => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedId ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedId = new Dictionary<string, Dictionary<object, int>>()); set => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedId = value; }

        public List<object> SerializedObjects => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedObjects ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedObjects = new List<object>());

        /// <summary>
        /// CollectionHelper checks this list to decide whether a table still needs its constraints.
        /// </summary>
        public List<string> SerializedTypes => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedTypes ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedTypes = new List<string>());

        public Dictionary<string, Type> ValueTypes { get => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ValueTypes ?? (DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ValueTypes = new Dictionary<string, Type>()); set => DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ValueTypes = value; }

        public string BuildTableName(object objectToSerialize, string objectName, string parentFieldPrefix)
        {   
            // A null objectToSerialize throws here. The name depends on the runtime type, not on
            // the declared one.
            Type originalType = objectToSerialize.GetType();
            return GenerateTableName(objectName, originalType, parentFieldPrefix);
        }

        /// <summary>
        /// Reads an object back from the tables DoSerialize wrote, by its id and table.
        /// </summary>
        public object DoDeserialize(object objectId, Type deserializationType, string sourceTableName)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.DoDeserializeInternal(objectId, deserializationType, sourceTableName, new Dictionary<string, object>());
        }

        /// <summary>
        /// Serialize the ObjectToSerialize member. It will creates a set of tables storing data from the member and its member
        /// if they are objects too. All the created tables will have the same prefix as the ObjectToSerialize.GetType and will be
        /// created in the same connection.
        /// Insert into Tables declared in tabToIns member (a data container class that stores arrays for 4 tables of general use,
        /// <see cref="TabToIns"/>).
        /// </summary>
        /// <param name="objectToSerialize">Object to serialize.</param>
        /// <param name="objectName">Object name using tables name generated. If it is an empty string the type name is used.</param>
        /// <param name="tableToSerialize">Table to which must be serialized.</param>
        public int DoSerialize(object objectToSerialize, string objectName, string tableToSerialize)
        {
            // Top-level call: no parent table or field, parent id 1, and the generated flag and
            // serialization type are discarded.
            return DoSerialize(objectToSerialize, objectName, tableToSerialize, null,
                               null, 1, out bool generated, out SerializationType _);
        }

        public int DoSerialize(object objectToSerialize, string objectName, string tableToSerialize, string parentTable, string parentField, int parentId, out bool generated, out Model.Enums.Database.SerializationType serializationDone)
        {
            // Every DoSerialize overload ends here; the internal singleton does the work and fills
            // both out values.
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.DoSerializeInternal(objectToSerialize, objectName, tableToSerialize, parentTable, parentField, parentId, out generated, out serializationDone);
        }

        /// <summary>
        /// Extract the desired value as object and typeName.
        /// </summary>
        /// <param name="objectName">The name of the original object.</param>
        /// <param name="value">Returns the extracted value as object.</param>
        /// <param name="parentTable">The name of the table, from the SerializableAttribute, or as generated by the method.</param>
        /// <param name="parentField">The ??</param>
        /// <param name="typeName">Returns the storage type of the extracted value.</param>
        /// <param name="tableName">The name of the object to be serialized.</param>
        /// <param name="serializationDone">Output type of serialization done.</param>
        public string ExtractValue(string objectName, ref object value, string parentTable, string parentField, ref string typeName, string tableName, out SerializationType serializationDone)
        {
            // The outcome travels through value, typeName and serializationDone; the returned
            // string is always null.
            serializationDone = DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.ExtractValueInternal(objectName, ref value, parentTable, parentField, ref typeName, tableName);
            return null;
        }

        public string GenerateTableName(string objectName, Type originalType, string parentFieldPrefix)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.GenerateTableNameInternal(objectName, originalType, parentFieldPrefix);
        }

        public int GetNextObjectSerializationId(object objectToSerialize, string tableName)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.GetNextObjectSerializationIdInternal(objectToSerialize, tableName);
        }

        /// <summary>
        /// Creates a table and the relative informations about primary and foreign keys.
        /// </summary>
        /// <param name="tableName">Name of the database table.</param>
        /// <param name="parentTable">Name of the parent table (the table wwith the reference).</param>
        /// <param name="parentTableType">Type of the parent table.</param>
        /// <param name="parentTablePrimaryKeyField">Primary key name of the parent table.</param>
        /// <param name="tableType">Type of this table.</param>
        /// <param name="primarykeyIndexes">List of indices that forms the primary key of this table.</param>
        public void MakeConstraints(string tableName, string parentTable, string parentTablePrimaryKeyField, string tableType, string parentTableType, TableField[] tableFields, bool inversFk, params int[] primarykeyIndexes)
        {
            // Creates the table.
            MakeConstraintsNoForeignKeys(tableName, tableType, tableFields, primarykeyIndexes);
            // Creates the Foreign Keys.
            MakeForeignKey(tableName, parentTable, parentTablePrimaryKeyField, tableType, parentTableType, tableFields, inversFk);
        }
        ///<summary>
        ///Creates the primary key on the specified tables with the specified indexes.
        ///</summary>
        ///<param name="tableName">The table name.</param>
        ///<param name="tableType">Type of the table.</param>
        ///<param name="tableFields">Set of keys and attributes for the table.</param>
        ///<param name="primarykeyIndexes">Indexes to be used into the primary key.</param>
        public string MakeConstraintsNoForeignKeys(string tableName, string tableType, TableField[] tableFields, params int[] primarykeyIndexes)
        {
            // The table has to exist before its primary key can be added. MakeConstraints adds
            // foreign keys only after this method returns, since they need both. Each is made
            // only where it is missing.
            var tableNames = new List<string> { tableName };
            string tmp = new DdlUtility().BuildCreateStatement(tableName, tableFields);
            new ExecuteUtility().ExecuteCreateTable(tableNames, tmp);
            // To create the primary key it needs the field part.
            string partialFields = DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.GetFields(tableFields, primarykeyIndexes);

            // primarykeyIndexes are positions in tableFields, and GetFields turns them into the
            // key's column list.
            tmp = new DdlUtility().BuildPrimaryKey(tableName, partialFields);
            new ExecuteUtility().ExecuteCreatePrimaryKey(tableNames, tmp);

            // Returns the primary key statement, not the create table statement.
            return tmp;
        }
        ///<summary>
        ///</summary>
        ///<param name="tableName">name of the table</param>
        ///<param name="parentTable">name of the table to link with</param>
        ///<param name="parentTablePrimaryKeyField">name of the key field in the parent table</param>
        ///<param name="tableType">type of the table</param>
        ///<param name="parentTableType">type of the parent table</param>
        ///<param name="tableFields">set of fields and keys in this table</param>
        ///<param name="inversFk">if the FK are inverted</param>
        public string MakeForeignKey(string tableName, string parentTable, string parentTablePrimaryKeyField, string tableType, string parentTableType, TableField[] tableFields, bool inversFk)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.MakeForeignKeyInternal(tableName, parentTable, parentTablePrimaryKeyField, tableType, parentTableType, tableFields, inversFk);
        }

        /// <summary>
        /// Sets the stores to null instead of clearing them. Lists or maps a caller still holds
        /// keep their old contents, and the next read through these properties starts empty.
        /// </summary>
        public void ResetSerialization()
        {
            // Destroy all the serialization data.
            KeyTypes = null; ValueTypes = null;
            DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedId = null;
            DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedTypes = null;
            DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializedObjects = null;
        }
        /// <summary>
        /// Clears the existing list in place, so every holder of it sees it empty; the other stores
        /// are kept.
        /// </summary>
        public void ResetSerializationTypes()
        {
            // Destroy all the serialization data.
            SerializedTypes.Clear();
        }

        /// <summary>
        /// Serialieze dictionary into the connected database returning the key.
        /// Serialize dictionaries in the serialization tables <see cref="DataAccessLibrary.Database.HelperClasses.TabToIns"/>.
        /// </summary>
        /// <param name="serializedId">Memory storage for already serialized objects. It keeps trace of already serialized objects and their keys.</param>
        /// <param name="serializedTypes">Memome ory where are stored the types already serialized using ObjectSerializer.Instance.</param>
        /// <param name="objectToSerialize">Object we want serialize.</param>
        /// <param name="objectName">Name of the object we want serializw.</param>
        /// <param name="originalType">Type of the object.</param>
        /// <param name="tableName">Name of the table we need.</param>
        /// <param name="parentTable">Name of the Parent table from which the serialization started.</param>
        /// <param name="parentField">Name of the Parent field.</param>
        /// <param name="generated">A boolean  value indicating that at least a new object has been serialized.
        /// This value can be false and return a valid id if already serialized objects are used.</param>
        public int SerializeDictionary(Dictionary<string, Dictionary<object, int>> serializedId, List<string> serializedTypes, object objectToSerialize, string objectName, Type originalType, string tableName, string parentTable, string parentField, out bool generated)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializeDictionaryInternak(serializedId, serializedTypes, objectToSerialize, objectName, originalType, tableName, parentTable, parentField, out generated);
        }

        /// <summary>
        /// Serialieze collections into the connected database returning the key.
        /// Serialize dictionaries in the serialization tables <see cref="DataAccessLibrary.Database.HelperClasses.TabToIns"/>.
        /// </summary>
        /// <param name="serializedId">Memory storage for already serialized objects. It keeps trace of already serialized objects and their keys.</param>
        /// <param name="serializedTables">Memome ory where are stored the types already serialized using ObjectSerializer.Instance.</param>
        /// <param name="objectToSerialize">Object we want serialize.</param>
        /// <param name="objectName">Name of the object we want serializw.</param>
        /// <param name="originalType">Tpe of the object.</param>
        /// <param name="originalTableName">The name of the original table name.</param>
        /// <param name="parentTable">Name of the Parent table from which the serialization started.</param>
        /// <param name="parentField">Name of the Parent field.</param>
        /// <param name="generated">A boolean  value indicating that at least a new object has been serialized.
        /// This value can be false and return a valid id if already serialized objects are used.</param>
        /// <param name="serializedDone">Returns the type of serialization done.</param>
        public int SerializeEnumerable(Dictionary<string, Dictionary<object, int>> serializedId, List<string> serializedTables, object objectToSerialize, string objectName, Type originalType, string originalTableName, string parentTable, string parentField, out bool generated, out SerializationType serializedDone)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializeEnumerableInternal(serializedId, serializedTables, objectToSerialize, objectName, originalType, originalTableName, parentTable, parentField, out generated, out serializedDone);
        }

        /// <summary>
        /// Serializes an object type identified by a SerializableAttribute instance and the ObjectSercializer's
        /// <see cref="SerializationTupleList"/>.
        /// The serialized object will always be stored into a table without inserting into the serialized HashTable.
        /// </summary>
        /// <param name="serializedId">Reference to a memory of already serialized objects.</param>
        /// <param name="objectToSerialize">Object to be serialized.</param>
        /// <param name="objectName">Name of the ojbect to serialize. If it is an empty string the type name will be used instead.</param>
        /// <param name="originalType">The type of the object to serialize</param>
        /// <param name="tableName">The table name if already known.</param>
        /// <param name="parentField">The parentField name in the case we need to push additional columns refering to the parent table.</param>
        public int SerializeOther(Dictionary<string, Dictionary<object, int>> serializedId, List<string> serializedTypes, object objectToSerialize, string objectName, Type originalType, string tableName, string parentField, out bool generated)
        {
            return DataAccessLibrary.Internals.Database.Utility.Serialization.ObjectSerializerInternal.Instance.SerializeOtherInternal(serializedId, serializedTypes, objectToSerialize, objectName, originalType, tableName, parentField, out generated);
        }
    }
}
