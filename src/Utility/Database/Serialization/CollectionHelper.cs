using System;
using System.Collections.Generic;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Interfaces.Database.Serialization;

namespace DataAccessLibrary.Utility.Database.Serialization
{
    public class CollectionHelper : ICollectionHelper
    {
        public bool EnsureStringCollection(List<string> serializedTypes, string tableName, string parentTable, string tableType, string parentTableType)
        {
            return EnsureStringCollectionInternal(serializedTypes, tableName, parentTable, tableType, parentTableType);
        }

        private bool EnsureStringCollectionInternal(List<string> serializedTypes, string tableName, string parentTable, string tableType, string parentTableType)
        {
            // The "List<string>" marker in serializedTypes makes the setup run once per memory.
            // True means the setup ran in this call; false means it had already been done.
            if (!serializedTypes.Contains("List<string>"))
            {
                // Creates the table used to store the values.
                TableField[] tft = BuildHelper.Instance.BuildDatabaseCollection(tableName, "Value", typeof(string), out bool notRequiresSerialize);
                DdlUtility ddlUtility = new DdlUtility();
                string createStatement = ddlUtility.BuildCreateStatement (tableName, tft);

                new ExecuteUtility().ExecuteCreateTable(new List<string> { tableName }, createStatement);
                // If the key table is not defined it is time to create.
                if (!ObjectSerializer.Instance.SerializedTypes.Contains(tableName))
                {
                    // This check uses the shared ObjectSerializer memory, not serializedTypes.
                    ObjectSerializer.Instance.MakeConstraints(
                        tableName,
                        parentTable,
                        parentTable.Substring(0, 4) + "Id",
                        tableType,
                        parentTableType,
                        tft,
                        false,
                        0,
                        1);
                }
                // Adds the List<string> type to the memory objects.

                serializedTypes.Add("List<string>");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single quotes are doubled, so "O'Neil" is stored as 'O''Neil'. A null value is written
        /// as an empty string and is still added to SerializedObjects. fieldId is returned
        /// unchanged.
        /// </summary>
        public int SerializeString(int fieldId, string fieldValue, List<string> serializedTypes, string insertedInTable, string parentTable, string tableType, string parentTableType)
        {
            // The first time is necessary to configure the data tables.
            EnsureStringCollection(serializedTypes, insertedInTable, parentTable, tableType, parentTableType);
            // Inseriisce nella tabella di valori stringa, at the next position of fieldId.
            int num = ScalarUtility.Instance.GetScalar<int>("select count(*) from " + insertedInTable + " where " + insertedInTable.Substring(0, 4) + "Id = {0}", fieldId) + 1;
            SetUtility.Instance.SetData(string.Format("Insert into " + insertedInTable + " values({0},{2},'{1}')", fieldId, fieldValue?.Replace("'", "''"), num));
            // Aggiorna il registro interno con la serializzazione effettuata.
            ObjectSerializer.Instance.SerializedObjects.Add(fieldValue);
            // Il valore è ritornato attraverso il campo fieldId.
            return fieldId;
        }

        ///<summary>
        ///Singleton
        ///</summary>
        public static ICollectionHelper Instance { get { return _instance; } }

        private static readonly ICollectionHelper _instance = new CollectionHelper();

        /// <summary>
        /// Public, so instances besides Instance can be created. They have no fields of their own
        /// and share the ObjectSerializer state.
        /// </summary>
        public CollectionHelper()
        {
        }


    }
}
