/*
 * Copies the bytes of an embedded resource from LoadedAssembly into a caller's stream, opening it
 * through ResourceHelper.OpenResource; LoadedAssembly must be set first.
 */
using System.IO;
using System.Reflection;

namespace DataAccessLibrary.Utility.HelperClasses.EmbeddedResources
{
    /// <summary>
    /// Copies an embedded resource of LoadedAssembly into a stream.
    /// </summary>
    public class ResourcesHelper
    {
        internal ResourcesHelper()
        {
        }

        public static ResourcesHelper Instance { get; } = new ResourcesHelper();

        public Assembly LoadedAssembly { get; set; }

        public void SaveResource(string resourceName, Stream target)
        {
            using (Stream source = ResourceHelper.OpenResource(resourceName, LoadedAssembly))
            {
                // Only the source is disposed; the target stays open for the caller.
                source.CopyTo(target);
            }
        }
    }
}
