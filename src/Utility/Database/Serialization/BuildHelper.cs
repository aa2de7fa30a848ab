/*
 * Public singleton facade whose methods each forward to BuildHelperInternal.Instance. They turn
 * table names and value types into TableField arrays for collection, id and dictionary tables.
 */
using System;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Internals.Database.Utility.Serialization;
using DataAccessLibrary.Interfaces.Database.Serialization;

namespace DataAccessLibrary.Utility.Database.Serialization
{
    public class BuildHelper : IBuildHelper
    {
        /// <summary>
        /// Private, so _instance is the only object callers reach, always typed as the interface.
        /// </summary>
        private BuildHelper(){}

        /// <summary>
        /// Singleton
        /// </summary>
        public static IBuildHelper Instance { get { return _instance; } }

        private static readonly IBuildHelper _instance = new BuildHelper();

        public TableField[] BuildDatabaseCollection(string tableName, string objectName, Type valueType, out bool requiresSerialize)
        {
            // The internal call answers through two out parameters. This wrapper passes
            // requiresSerialize straight back and returns the field array.
            BuildHelperInternal.Instance.BuildDatabaseCollectionInternal(tableName, valueType, out requiresSerialize, out TableField[] tableFields);
            return tableFields;
        }

        public TableField[] BuildDatabaseCollectionIds(string tableName)
        {
            return BuildHelperInternal.Instance.BuildDatabaseCollectionIdsInternal(tableName);
        }

        public void BuildForeignKeysDefinitionTable()
        {
            // Returns nothing here, so anything it produces stays with BuildHelperInternal.
            BuildHelperInternal.Instance.BuildForeignKeysDefinitionTableInternal();
        }

        public TableField[] BuildGenericDictionary(string prefixDictionary, string prefixKey, string prefixValue)
        {
            return BuildHelperInternal.Instance.BuildGenericDictionaryInternal(prefixDictionary, prefixKey, prefixValue);
        }
    }
}
