/*
 * Public singleton facade for creating tables from a type, writing objects to rows and reading
 * them back. Each method forwards to ClassSerializerInternal or ObjectSerializer. Deserializing
 * first clears ObjectSerializer's shared memory of serialized ids, types and objects, so that read
 * starts from fresh state.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Internals.Database.Utility.Serialization;
using DataAccessLibrary.Interfaces.Database.Serialization;

namespace DataAccessLibrary.Utility.Database.Serialization 
{
    ///<summary>
    ///Serializes a class into a database table.
    ///</summary>
    public class ClassSerializer : IClassSerializer
    {
        #region Singleton

        private ClassSerializer() {}
        public static IClassSerializer Instance { get { return _instance; } }
        private static readonly IClassSerializer _instance = new ClassSerializer();

        #endregion

        public string BuildCreateTable(Type typeToSerialize, string objectName, List<string> generatedTables, bool useRecurtion, string prefixToExclude, string tableName)
        {
            // Passes true as the internal builder's third argument, a choice this wrapper does not
            // expose, and returns the builder's string unchanged.
            return ClassSerializerInternal.Instance.BuildCreateTable(typeToSerialize, objectName, true, generatedTables, useRecurtion, prefixToExclude, tableName);
        }

        public string CollectionTable(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType, string ownerPrefix, string itemPrefix, TableField[] tableFields, out string itemTableName)
        {
            // The internal call writes back through ref strOtherRet and may replace
            // typeToSerialize. Returning strOtherRet gives callers the same string twice: as the
            // return value and through the ref.
            ClassSerializerInternal.Instance.CollectionTableInternal(ref typeToSerialize, objectName, generatedTables, ref strOtherRet, originalType, ownerPrefix, itemPrefix, tableFields, out itemTableName);
            return strOtherRet;
        }

        public object DeserializeFromDatabase(object objectId, Type deserializationType, string sourceTableName)
        {
            // Must run before DoDeserialize because it nulls the shared maps and lists, which the
            // ObjectSerializer properties recreate empty on next access. Without it, ids recorded
            // by an earlier run would carry over.
            ObjectSerializer.Instance.ResetSerialization();
            return ObjectSerializer.Instance.DoDeserialize(objectId, deserializationType, sourceTableName);
        }

        public bool DoCreateSerializationTables(Type type, string objectName, string prefixToExclude, string tableName)
        {
            ClassSerializerInternal.Instance.DoCreateSerializationTablesInternal(type, objectName, prefixToExclude, tableName);
            // Returns true on every path that reaches this line, whatever the internal call did.
            return true;
        }

        public int SerializeToDatabase(object objectToSerialize, string objectName, out string insertedInTable)
        {
            // The new id comes back through an out parameter and is returned, while
            // insertedInTable reports the table that was written.
            ClassSerializerInternal.Instance.SerializeToDatabaseInternal(objectToSerialize, objectName, out insertedInTable, out int id);
            return id;
        }
    }
}
