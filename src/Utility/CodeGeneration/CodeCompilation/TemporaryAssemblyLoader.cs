using System.IO;
using System.Reflection;

namespace DataAccessLibrary.Utility.CodeGeneration.CodeCompilation
{
    public class TemporaryAssemblyLoader
    {
        /// <summary>
        /// Loads the compiled assembly from its bytes, so the file is not kept open, and deletes
        /// the file when asked.
        /// </summary>
        public Assembly LoadTemporaryAssembly(string path, bool deleteFile)
        {
            Assembly assembly = Assembly.Load(File.ReadAllBytes(path));
            if (deleteFile)
            {
                File.Delete(path);
            }
            return assembly;
        }
    }
}
