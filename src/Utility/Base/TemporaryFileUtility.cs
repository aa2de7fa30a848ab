using System;
using System.IO;

namespace DataAccessLibrary.Utility.Base
{
    public class TemporaryFileUtility
    {
        internal TemporaryFileUtility()
        {
        }

        public static TemporaryFileUtility Instance { get; } = new TemporaryFileUtility();

        /// <summary>
        /// A new file name in the temporary folder, with the given extension (".dll").
        /// </summary>
        public string GetTemporaryFileName(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }
    }
}
