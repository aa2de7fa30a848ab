/*
 * Reads appSettings from the application's config and runs the value through the session's patch
 * delegate for that key, when the library's configuration manager holds one. A lookup by position
 * first maps the index to its key, so both paths share the patching.
 */
using System.Configuration;
using DataAccessLibrary.Database.Utility.Configuration;

namespace DataAccessLibrary.Utility.Base.PropertyValues
{
    /// <summary>
    /// The application's appSettings, by key or by position, each passed through the session's
    /// patch for that key, if any.
    /// </summary>
    public class PropertyValueAsker
    {
        internal PropertyValueAsker()
        {
        }

        public static PropertyValueAsker Items { get; } = new PropertyValueAsker();

        public int AppSettingsCount
        {
            get { return System.Configuration.ConfigurationManager.AppSettings.Count; }
        }

        public string GetKey(int index)
        {
            return System.Configuration.ConfigurationManager.AppSettings.GetKey(index);
        }

        public string GetPropertyValue(int index)
        {
            return GetPropertyValue(GetKey(index));
        }

        public string GetPropertyValue(string key)
        {
            // A missing key gives null, and a patch still runs on it, so a patch can supply a
            // value the file lacks.
            string value = System.Configuration.ConfigurationManager.AppSettings[key];
            // The name is fully qualified because both imported namespaces contain a
            // ConfigurationManager.
            var patches = global::DataAccessLibrary.Database.Utility.Configuration.ConfigurationManager.Instance.PatchAppSettingValues;
            return patches.TryGetValue(key, out PatchAppSettingValue patch) ? patch(value) : value;
        }
    }
}
