/*
 * Contract for ensuring a string collection table exists and for writing one string value into it,
 * returning an int.
 */
using System.Collections.Generic;

namespace DataAccessLibrary.Interfaces.Database.Serialization
{
    public interface ICollectionHelper
    {
        bool EnsureStringCollection(List<string> serializedTypes, string tableName, string parentTable,
            string tableType, string parentTableType);

        int SerializeString(int fieldId, string fieldValue, List<string> serializedTypes, string insertedInTable, string parentTable,
                            string tableType, string parentTableType);
    }
}
