using System.Linq;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Placeholder lists for the values a statement is run with.
    /// </summary>
    public class ParameterManipulation
    {
        internal ParameterManipulation()
        {
        }

        public static ParameterManipulation Instance { get; } = new ParameterManipulation();

        /// <summary>
        /// "({0},{1},...)", one placeholder per value, for an IN list bound to those values in that
        /// order; no values give "(null)", which matches nothing.
        /// </summary>
        public string GetWhereWithIn(object[] values)
        {
            return values == null || values.Length == 0 ? "(null)" : "(" + string.Join(",", values.Select((value, i) => "{" + i + "}")) + ")";
        }
    }
}
