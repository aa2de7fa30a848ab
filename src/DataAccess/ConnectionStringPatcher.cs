using System;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// An optional hook, set by the caller, that rewrites every connection string before use.
    /// </summary>
    public class ConnectionStringPatcher
    {
        internal ConnectionStringPatcher()
        {
        }

        public static ConnectionStringPatcher Instance { get; } = new ConnectionStringPatcher();

        public Func<string, string> PatchConnectionString { get; set; }
    }
}
