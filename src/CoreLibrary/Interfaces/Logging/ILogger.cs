/*
 * Two logging levels, informational and error, each taking one message.
 */
namespace CoreLibrary.Interfaces.Logging
{
    public interface ILogger
    {
        void Info(string message);

        void Error(string message);
    }
}
