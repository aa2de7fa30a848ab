/*
 * Contract for a serializer that maps objects to database tables and back. It exposes as
 * properties a list of foreign-key constraint strings, two string-to-Type maps, a two-level map to
 * int ids, and lists of serialized objects and types. DoSerialize has a short form and a form that
 * takes the parent table, field and id and reports back through out parameters. The
 * SerializeDictionary, SerializeEnumerable and SerializeOther methods receive the id map and a
 * string list as arguments rather than reading the properties.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Model.Enums.Database;

namespace DataAccessLibrary.Interfaces.Database.Serialization
{
    public interface IObjectSerializer
    {

        List<string> ForeignKeyConstraints { get; }

        Dictionary<string, Type> KeyTypes { get; set; }

        /// <summary>
        /// Two-level map: a string key first, then an object key, each pair giving an int.
        /// </summary>
        Dictionary<string, Dictionary<object, int>> SerializedId { get; set; }

        List<object> SerializedObjects { get; }

        List<string> SerializedTypes { get; }

        Dictionary<string, Type> ValueTypes { get; set; }

        string BuildTableName(object objectToSerialize, string objectName, string parentFieldPrefix);

        object DoDeserialize(object objectId, Type deserializationType, string sourceTableName);

        int DoSerialize(object objectToSerialize, string objectName, string tableToSerialize);

        /// <summary>
        /// The extended overload takes the owner's table, field and id. It reports through out
        /// parameters whether something was generated and which SerializationType was done.
        /// </summary>
        int DoSerialize(object objectToSerialize, string objectName, string tableToSerialize, string parentTable,
                        string parentField,
                        int parentId, out bool generated, out SerializationType serializationDone);

        /// <summary>
        /// Both value and typeName are passed by reference, so either may be changed for the
        /// caller, and the SerializationType done comes back as an out value.
        /// </summary>
        string ExtractValue(string objectName, ref object value, string parentTable, string parentField, ref string typeName, string tableName, out SerializationType serializationDone);

        string GenerateTableName(string objectName, Type originalType, string parentFieldPrefix);

        int GetNextObjectSerializationId(object objectToSerialize, string tableName);

        /// <summary>
        /// Returns nothing, unlike MakeConstraintsNoForeignKeys and MakeForeignKey, which return
        /// strings. Primary key indexes are given as a params list.
        /// </summary>
        void MakeConstraints(string tableName, string parentTable, string parentTablePrimaryKeyField, string tableType,
                        string parentTableType, TableField[] tableFields, bool inversFk, params int[] primarykeyIndexes);

        string MakeConstraintsNoForeignKeys(string tableName, string tableType,
                                            TableField[] tableFields, params int[] primarykeyIndexes);

        string MakeForeignKey(string tableName, string parentTable, string parentTablePrimaryKeyField,
                              string tableType,
                              string parentTableType, TableField[] tableFields, bool inversFk);

        void ResetSerialization();

        void ResetSerializationTypes();

        /// <summary>
        /// Each of these three returns an int and sets a generated flag. SerializeEnumerable also
        /// reports the SerializationType done.
        /// </summary>
        int SerializeDictionary(Dictionary<string, Dictionary<object, int>> serializedId,
                            List<string> serializedTypes, object objectToSerialize, string objectName, Type originalType,
                            string tableName, string parentTable, string parentField, out bool generated);

        int SerializeEnumerable(Dictionary<string, Dictionary<object, int>> serializedId,
                                List<string> serializedTables, object objectToSerialize, string objectName, Type originalType,
                                string originalTableName, string parentTable, string parentField, out bool generated, out SerializationType serializedDone);

        int SerializeOther(Dictionary<string, Dictionary<object, int>> serializedId,
                                List<string> serializedTypes, object objectToSerialize, string objectName, Type originalType,
                                string tableName, string parentField, out bool generated);

    }
}
