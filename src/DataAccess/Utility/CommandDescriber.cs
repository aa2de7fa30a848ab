/*
 * Describes a command for logs: its text, then each parameter's name and value.
 */
using System.Data.Common;
using System.Linq;

namespace DataAccessLibrary.DataAccess.Utility
{
    public class CommandDescriber
    {
        internal CommandDescriber()
        {
        }

        public static CommandDescriber Instance { get; } = new CommandDescriber();

        /// <summary>
        /// The command text and its parameters: "select ... [@p0=5, @p1=x]".
        /// </summary>
        public string GetCommandDescription(DbCommand command)
        {
            // A null or DBNull value prints as nothing, as in "@p1=".
            return command.CommandText + " [" + string.Join(", ", command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName + "=" + p.Value)) + "]";
        }
    }
}
