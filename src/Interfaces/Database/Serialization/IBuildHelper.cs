/*
 * Contract for building TableField arrays for generic dictionaries, collections and collection id
 * tables, plus building a foreign-key definition table.
 */
using DataAccessLibrary.Database.StatementBuilder;
using System;

namespace DataAccessLibrary.Interfaces.Database.Serialization
{
    public interface IBuildHelper
    {
        void BuildForeignKeysDefinitionTable();

        TableField[] BuildGenericDictionary(string prefixDictionary, string prefixKey, string prefixValue);

        /// <summary>
        /// Besides returning the fields, this reports through requiresSerialize whether
        /// serialization is needed.
        /// </summary>
        TableField[] BuildDatabaseCollection(string tableName, string objectName, Type valueType,
            out bool requiresSerialize);

        TableField[] BuildDatabaseCollectionIds(string tableName);
    }
}
