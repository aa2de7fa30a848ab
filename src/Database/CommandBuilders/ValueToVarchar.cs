/*
 * Holds one literal renderer per provider name and picks the one for the database's current
 * provider.
 */
using System.Collections.Generic;
using DataAccessLibrary.DataAccess;

namespace DataAccessLibrary.Database.CommandBuilders
{
    public class ValueToVarchar
    {

        public static ValueToVarchar Instance { get; } = new ValueToVarchar();

        /// <summary>
        /// Keyed by ADO.NET provider invariant name, and both Oracle names share one renderer type.
        /// The property has no setter, but callers can still add entries to the dictionary.
        /// </summary>
        public Dictionary<string, DbValueToVarchar> ValueHelper { get; }

        private ValueToVarchar()
        {
            this.ValueHelper = new Dictionary<string, DbValueToVarchar>
            {
                { "System.Data.SqlClient", new SqlClientValueToVarchar()},
                {"System.Data.OracleClient", new OracleClientValueToVarchar()},
                {"Oracle.DataAccess.Client", new OracleClientValueToVarchar()}

            };
        }

        /// <summary>
        /// The lookup runs on every access. A provider name with no entry makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public DbValueToVarchar CurrentValueToVarchar => this.ValueHelper[DataBase.Instance.ProviderName];

    }
}
