/*
 * Logs an error message through the shared logger and returns a DataAccessLibraryException that
 * wraps it, leaving the throw to the caller.
 */
using System;
using CoreLibrary.Logging;
using DataAccessLibrary.Model.Base.Exceptions;

namespace DataAccessLibrary.Utility.HelperClasses
{
    /// <summary>
    /// Builds, and logs, the exception that the caller throws.
    /// </summary>
    public class ExceptionThrower
    {
        public Exception CreateException(string message)
        {
            return CreateException(message, null);
        }

        public Exception CreateException(string message, Exception innerException)
        {
            // For example, "Load failed" with an inner "Timeout" is logged as "Load failed:
            // Timeout".
            LoggerFactory.Instance.GetLogger().Error(innerException == null ? message : message + ": " + innerException.Message);
            return new DataAccessLibraryException(message, innerException);
        }
    }
}
