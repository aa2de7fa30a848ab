using System;
using System.Data.Common;
using System.Security;
using System.Security.Permissions;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    /// <summary>
    /// Wraps a provider factory: only the commands it creates are wrapped in LoggerDbCommand, and
    /// every other member passes straight through to the wrapped factory.
    /// </summary>
    public class LoggerProviderFactory<T> : DbProviderFactory where T : DbProviderFactory
    {
        #region Constructor

        public LoggerProviderFactory()
        {
            // Provider factories such as SqlClientFactory have no public constructor but a static
            // Instance field, which is read first.
            FactoryToWrap = (T)(typeof(T).GetField("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                                ?? typeof(T).GetConstructor(Type.EmptyTypes)?.Invoke(null));
        }

        #endregion

        #region Protected fields

        protected T FactoryToWrap;

        #endregion

        #region Public Properties and Methods

        #region CanCreateDataSourceEnumerator

        public override bool CanCreateDataSourceEnumerator
        {
            get
            {
                return FactoryToWrap.CanCreateDataSourceEnumerator;
            }
        }

        #endregion

        #region CreateCommand

        public override DbCommand CreateCommand()
        {
            return new LoggerDbCommand(FactoryToWrap.CreateCommand());
        }

        #endregion

        #region CreateCommandBuilder

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return FactoryToWrap.CreateCommandBuilder();
        }

        #endregion

        #region CreateConnection

        public override DbConnection CreateConnection()
        {
            return FactoryToWrap.CreateConnection();
        }

        #endregion

        #region CreateConnectionStringBuilder

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return FactoryToWrap.CreateConnectionStringBuilder();
        }

        #endregion

        #region CreateDataAdapter

        public override DbDataAdapter CreateDataAdapter()
        {
            return FactoryToWrap.CreateDataAdapter();
        }

        #endregion

        #region CreateDataSourceEnumerator

        public override DbDataSourceEnumerator CreateDataSourceEnumerator()
        {
            return FactoryToWrap.CreateDataSourceEnumerator();
        }

        #endregion

        #region CreateParameter

        public override DbParameter CreateParameter()
        {
            return FactoryToWrap.CreateParameter();
        }

        #endregion

        #region CreatePermission
#if NETFRAMEWORK
        public override CodeAccessPermission CreatePermission(PermissionState state)
        {
            return FactoryToWrap.CreatePermission(state);
        }
#endif

        #endregion
        #endregion
    }
}
