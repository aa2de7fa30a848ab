using System.Text;
using System.Text.RegularExpressions;

namespace DataAccessLibrary.Extenders.Base
{
    public static class StringHelper
    {
        /// <summary>
        /// The first letters and digits of the name, prefixLength of them ("Customer", 3 gives
        /// "Cus"); a shorter name is padded with "x".
        /// </summary>
        public static string PrefixFromName(this string name, int prefixLength = 3)
        {
            var prefix = new StringBuilder();
            foreach (char c in name ?? "")
            {
                if (prefix.Length == prefixLength)
                {
                    break;
                }
                if (char.IsLetterOrDigit(c))
                {
                    prefix.Append(c);
                }
            }
            return prefix.ToString().PadRight(prefixLength, 'x');
        }

        public static string ReplaceUsingRegularExpression(this string input, string pattern, string replacement)
        {
            return Regex.Replace(input, pattern, replacement);
        }
    }
}
