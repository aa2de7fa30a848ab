/*
 * Tries a login by patching the configured connection string with a new server, user and password,
 * then reading the table list with it. The patched settings replace
 * DataBase.Instance.ConnectionString and stay in place whether or not the test succeeds.
 */
using System;
using System.Configuration;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.DataAccess.Utility;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class ConnectionStringTester
    {
        #region Constructor

        internal ConnectionStringTester()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        public static ConnectionStringTester Instance { get; } = new ConnectionStringTester();

        #endregion

        #region TestConnect

        public Exception TestConnect(string dataSource, string userName, string password)
        {
            string dataBaseConnectionStringToRead = DataBase.Instance.ConnectionStringToRead;
            // Requires a configuration entry under the name
            // DataBase.Instance.ConnectionStringToRead.
            string[] connectionStringPartList = ConfigurationManager.ConnectionStrings[dataBaseConnectionStringToRead].ConnectionString.Split(';');
            for (int connectionStringPartIndex = 0; connectionStringPartIndex < connectionStringPartList.Length; connectionStringPartIndex++)
            {
                // Only segments that are already present are replaced; a missing key is not added.
                // Keys match case-insensitively after trimming, and all other segments keep their
                // text.
                switch (connectionStringPartList[connectionStringPartIndex].Split('=')[0].ToLower().Trim())
                {
                    case "data source":
                        connectionStringPartList[connectionStringPartIndex] = "Data Source=" + dataSource;
                        break;
                    case "user id":
                        connectionStringPartList[connectionStringPartIndex] = "User Id=" + userName;
                        break;
                    case "password":
                        connectionStringPartList[connectionStringPartIndex] = "password=" + password;
                        break;
                }
            }
            string finalConnectionString = string.Join(";", connectionStringPartList);
            // An optional hook on ConnectionStringPatcher may rewrite the final string before it
            // is used.
            if (ConnectionStringPatcher.Instance.PatchConnectionString != null)
            {
                finalConnectionString = ConnectionStringPatcher.Instance.PatchConnectionString(finalConnectionString);
            }
            DataBase.Instance.ConnectionString = new ConnectionStringSettings(DataBase.Instance.ConnectionStringToRead, finalConnectionString, DataBase.Instance.ProviderName);
            // Success means GetTables returns a list, and then null is returned. Otherwise the
            // error is stored on DataBase.Instance.DbError and thrown rather than returned.
            if (DbSchema.Instance.GetTables() != null)
            {
                return null;
            }
            DataBase.Instance.DbError = new Exception("Login Failed");
            throw DataBase.Instance.DbError;
        }

        #endregion

        #endregion
    }
}
