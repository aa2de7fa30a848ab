/*
 * Builds a one-line text of a method and its arguments for messages.
 */
using System.Linq;
using System.Reflection;

namespace DataAccessLibrary.Utility.Base
{
    /// <summary>
    /// Describes a call for error messages: "Type.Method(arg1, arg2)".
    /// </summary>
    public static class MethodDescriber
    {
        public static string CreateMethodStringDescribingIt(MethodBase method, params object[] args)
        {
            // Null arguments print as "null", and a null args array prints as "()"; Save(null, 3)
            // on Repo gives "Repo.Save(null, 3)".
            return method.DeclaringType?.Name + "." + method.Name + "(" +
                   string.Join(", ", (args ?? new object[0]).Select(a => a == null ? "null" : a.ToString())) + ")";
        }
    }
}
