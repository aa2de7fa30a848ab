/*
 * The library's own exception, carrying a message and, when one is given, the exception that
 * caused it.
 */
using System;

namespace DataAccessLibrary.Model.Base.Exceptions
{
    [Serializable]
    public class DataAccessLibraryException : Exception
    {
        public DataAccessLibraryException(string message) : base(message)
        {
        }

        public DataAccessLibraryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
