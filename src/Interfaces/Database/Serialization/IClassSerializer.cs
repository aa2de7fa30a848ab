/*
 * Contract for producing table definitions from types and for moving objects to and from those
 * tables.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.Database.StatementBuilder;

namespace DataAccessLibrary.Interfaces.Database.Serialization
{
    public interface IClassSerializer
    {
        string BuildCreateTable(Type typeToSerialize, string objectName,
            List<string> generatedTables, bool useRecurtion, string prefixToExclude, string tableName);

        /// <summary>
        /// Both typeToSerialize and strOtherRet are passed by reference and may come back changed.
        /// The item table's name is returned through itemTableName.
        /// </summary>
        string CollectionTable(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet,
                                        Type originalType, string ownerPrefix, string itemPrefix, TableField[] tableFields, out string itemTableName);

        object DeserializeFromDatabase(object objectId, Type deserializationType, string sourceTableName);

        bool DoCreateSerializationTables(Type type, string objectName, string prefixToExclude, string tableName);

        /// <summary>
        /// Returns an int, with the name of the table written to given back through
        /// insertedInTable.
        /// </summary>
        int SerializeToDatabase(object objectToSerialize, string objectName, out string insertedInTable);
    }
}
