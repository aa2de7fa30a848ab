/*
 * Finds an embedded resource by its exact manifest name or by a dot-separated suffix and opens it
 * as a stream, which GetQueryFromResource reads as text and ResourcesHelper copies.
 */
using System.IO;
using System.Reflection;

namespace DataAccessLibrary.Utility.HelperClasses
{
    /// <summary>
    /// Reads the text of an embedded resource, found by the end of its manifest name.
    /// </summary>
    public class ResourceHelper
    {
        public string GetQueryFromResource(string resourceName, Assembly assembly)
        {
            using (var reader = new StreamReader(OpenResource(resourceName, assembly), true))
            {
                return reader.ReadToEnd();
            }
        }

        internal static Stream OpenResource(string resourceName, Assembly assembly)
        {
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // The leading dot keeps "a.sql" from matching "Queries.data.sql", while "data.sql"
                // does match it; the first match in manifest order wins.
                if (name == resourceName || name.EndsWith("." + resourceName))
                {
                    return assembly.GetManifestResourceStream(name);
                }
            }
            throw new ExceptionThrower().CreateException("Resource not found: " + resourceName);
        }
    }
}
