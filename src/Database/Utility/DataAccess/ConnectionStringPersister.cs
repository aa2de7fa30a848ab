/*
 * Keeps a connection string across the application. It is held in the shared store at
 * HttpContext.Instance.Application and also written to ConnectionString.config through a
 * PropertyValueUtility under the "Persisted" context. The single instance loads that file while it
 * is built. Assigning ConnectionString saves to both places, and reading it rebuilds settings from
 * the application store when nothing is cached. GetPartsFromConectionString separately splits any
 * connection string back into data source, catalog, user and password.
 */
using System.Configuration;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Utility.Base.WebForms;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class ConnectionStringPersister
    {

        #region Constructor

        /// <summary>
        /// The PropertyValueUtility field initializer runs before this body, so the utility already
        /// exists when loading starts.
        /// </summary>
        private ConnectionStringPersister()
        {
            LoadConnectionStringsSettings();
        }

        #endregion

        #region Public Properties and Methods (Instance)

        public static ConnectionStringPersister Instance { get; } = new ConnectionStringPersister();

        #endregion

        internal PropertyValueUtility PropertyValueUtility = new PropertyValueUtility("ConnectionStringPersister", "ConnectionString.config");

        /// <summary>
        /// Passes straight through to the utility's own flag.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                return PropertyValueUtility.IsLoaded;
            }

            set
            {
                PropertyValueUtility.IsLoaded = value;
            }
        }

        public ConnectionStringSettings ConnectionString
        {
            get
            {
                // The cache is checked first. Only when it is empty is the application entry
                // looked up, wrapped with the current DataBase provider name and cached, so later
                // reads return that same object. If neither is present the getter returns null.
                if (PersistedConnectionString == null)
                {
                    object persistedConnectionString = HttpContext.Instance.Application["Persisted-ConnectionString"];
                    if (persistedConnectionString != null)
                    {
                        PersistedConnectionString = new ConnectionStringSettings("ConectionString", (string) persistedConnectionString, DataBase.Instance.ConnectionString.ProviderName);
                    }
                }
                return PersistedConnectionString;
            }

            set
            {
                // The value is stored under the key the cache reads, so the next read returns it
                // directly; assigning null clears the cache without touching the file.
                HttpContext.Instance.Application["ConnectionStringPersister-ConnectionString"] = value;
                if (value != null)
                {
                    SaveConnectionString(value.ConnectionString);
                }
            }
        }

        private ConnectionStringSettings PersistedConnectionString
        {
            get
            {
                return (ConnectionStringSettings)HttpContext.Instance.Application["ConnectionStringPersister-ConnectionString"];
            }

            set
            {
                HttpContext.Instance.Application["ConnectionStringPersister-ConnectionString"] = value;
            }
        }

        public void GetPartsFromConectionString(ConnectionStringSettings connectionStringSettings, out string dataSource, out string initialCatalog, out string userId, out string password)
        {
            // Each ';' segment is split once, at its first '=', so a value may itself contain '='.
            // Empty segments, such as the one after a trailing ';', leave their row null and match
            // nothing below. Every non-empty segment is expected to contain '='.
            string[] connectionStringParts = connectionStringSettings.ConnectionString.Split(';');
            string[,] connectionStringParameters = new string[connectionStringParts.Length, 2];
            for (int connectionStringPartsIndex = 0; connectionStringPartsIndex < connectionStringParts.Length; connectionStringPartsIndex++)
            {
                if (!string.IsNullOrEmpty(connectionStringParts[connectionStringPartsIndex]))
                {
                    string[] connectionStringParameter = connectionStringParts[connectionStringPartsIndex].Split('=', 2);
                    // Keys are trimmed and lower-cased, so matching ignores case and surrounding
                    // spaces; values keep their case.
                    connectionStringParameters[connectionStringPartsIndex, 0] = connectionStringParameter[0].Trim().ToLower();
                    connectionStringParameters[connectionStringPartsIndex, 1] = connectionStringParameter[1].Trim();
                }
            }

            // Outputs that are not found stay null, and when a key repeats the last one wins. For
            // "Data Source=srv; User ID=sa;" dataSource is "srv", userId is "sa", and
            // initialCatalog and password are null.
            dataSource = null;
            initialCatalog = null;
            userId = null;
            password = null;
            for (int connectionStringParameterIndex = 0; connectionStringParameterIndex < connectionStringParameters.GetLength(0); connectionStringParameterIndex++)
            {
                if (connectionStringParameters[connectionStringParameterIndex, 0] == "data source")
                {
                    dataSource = connectionStringParameters[connectionStringParameterIndex, 1];
                }
                else if (connectionStringParameters[connectionStringParameterIndex, 0] == "initial catalog")
                {
                    initialCatalog = connectionStringParameters[connectionStringParameterIndex, 1];
                }
                else if (connectionStringParameters[connectionStringParameterIndex, 0] == "user id")
                {
                    userId = connectionStringParameters[connectionStringParameterIndex, 1];
                }
                else if (connectionStringParameters[connectionStringParameterIndex, 0] == "password")
                {
                    password = connectionStringParameters[connectionStringParameterIndex, 1];
                }
            }
        }


        #region LoadConnectionStringsSettings

        public void LoadConnectionStringsSettings()
        {
            // No typed properties are requested, only the "Persisted" context, which is the same
            // context SaveConnectionString writes.
            WritableTuplet<string, System.Type>[] propertyValues = new WritableTuplet<string, System.Type>[0];
            string[] contexts = { "Persisted" };
            PropertyValueUtility.LoadValuesFromConfigFile(propertyValues, contexts);
        }

        #endregion

        #region SaveConnectionString

        private void SaveConnectionString(string connectionString)
        {
            // The whole string is saved under the single name "ConnectionString", with no array
            // values.
            WritableTuplet<string, string>[] propValues =
                {
                    WritableTuplet<string, string>.Create("ConnectionString", connectionString)
                };
            WritableTuplet<string, System.Array>[] propArrays = { };
            PropertyValueUtility.SaveIfModified("Persisted", propValues, propArrays);
        }

        #endregion
    }
}
