/*
 * Strips SQL comments from a script with one regular expression.
 */
using System.Text.RegularExpressions;

namespace DataAccessLibrary.Utility.Base.StringHelpers
{
    public class RegExReplacer
    {
        internal RegExReplacer()
        {
        }

        public static RegExReplacer Instance { get; } = new RegExReplacer();

        /// <summary>
        /// Removes "-- ..." and "/* ... */" comments, leaving string literals alone.
        /// </summary>
        public string RemoveSqlComment(string sql)
        {
            return Regex.Replace(sql, @"('(?:[^']|'')*')|--[^\n]*|/\*.*?\*/", m => m.Groups[1].Success ? m.Value : "", RegexOptions.Singleline);
        }
    }
}
