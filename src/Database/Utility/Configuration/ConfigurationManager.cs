/*
 * Wraps System.Configuration. Connection strings come back as fresh copies, with each non-blank
 * value passed through DataBase.PatchConnectionStringValue. Patch values for app settings are kept
 * in one dictionary per HTTP session, and sections are read straight from the standard
 * configuration.
 */
using System.Collections.Generic;
using System.Configuration;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Utility.Base.WebForms;


namespace DataAccessLibrary.Database.Utility.Configuration
{
    public class ConfigurationManager
    {
        public static ConfigurationManager Instance { get; } = new ConfigurationManager();

        internal ConfigurationManager(){}

        public ConnectionStringSettingsCollection ConnectionStrings
        {
            get
            {
                ConnectionStringSettingsCollection configuredSettings = System.Configuration.ConfigurationManager.ConnectionStrings;
                ConnectionStringSettingsCollection retVal = new ConnectionStringSettingsCollection();
                foreach (ConnectionStringSettings settings in configuredSettings)
                {
                    string connectionString = settings.ConnectionString;
                    // Null and whitespace-only strings are copied unchanged. Other strings are
                    // patched in their untrimmed form.
                    if (connectionString != null && connectionString.Trim() != "")
                    {
                        connectionString = DataBase.Instance.PatchConnectionStringValue(settings.ConnectionString);
                    }
                    // A new collection is built on every get. Changing the returned settings does
                    // not touch the loaded configuration, and each read patches the strings again.
                    retVal.Add(new ConnectionStringSettings(settings.Name, connectionString, settings.ProviderName));
                }
                return retVal;
            }
        }

        public Dictionary<string, PatchAppSettingValue> PatchAppSettingValues
        {
            get
            {
                // The dictionary is created lazily on first access and stored under a fixed
                // session key. Later reads in the same session return that same instance.
                if (HttpContext.Instance.Session["PatchAppSettingValues"] == null)
                {
                    HttpContext.Instance.Session["PatchAppSettingValues"] = new Dictionary<string, PatchAppSettingValue>();
                }
                return (Dictionary<string, PatchAppSettingValue>)HttpContext.Instance.Session["PatchAppSettingValues"];
            }
        }

        public object GetSection(string sectionName)
        {
            return System.Configuration.ConfigurationManager.GetSection(sectionName);
        }
    }
}
