/*
 * Hands out one shared ILogger whose Info and Error forward to Trace.TraceInformation and
 * Trace.TraceError. Output therefore goes to whatever trace listeners the host has configured.
 */
using System.Diagnostics;
using CoreLibrary.Interfaces.Logging;

namespace CoreLibrary.Logging
{
    /// <summary>
    /// Gives the application's logger, which writes through System.Diagnostics.Trace.
    /// </summary>
    public class LoggerFactory
    {
        internal LoggerFactory()
        {
        }

        public static LoggerFactory Instance { get; } = new LoggerFactory();

        public ILogger GetLogger()
        {
            // Every call returns the same logger instance.
            return TraceLogger.Instance;
        }

        private class TraceLogger : ILogger
        {
            internal static TraceLogger Instance { get; } = new TraceLogger();

            public void Info(string message)
            {
                Trace.TraceInformation(message);
            }

            public void Error(string message)
            {
                Trace.TraceError(message);
            }
        }
    }
}
