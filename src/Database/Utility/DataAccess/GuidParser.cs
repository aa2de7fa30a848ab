using System;
using System.Text.RegularExpressions;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class GuidParser
    {
        #region Constructor

        internal GuidParser()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        public static GuidParser Instance { get; } = new GuidParser();

        #endregion

        #region TryParse

        /// <summary>
        /// Converts a string GUID into a GUID struct.
        /// </summary>
        /// <remarks>
        /// Format for GUID can be any of the following:
        /// "382c74c3-721d-4f34-80e5-57657b6cbc27"
        /// "382c74c3721d4f3480e557657b6cbc27"
        /// "{382c74c3-721d-4f34-80e5-57657b6cbc27}"
        /// "(382c74c3-721d-4f34-80e5-57657b6cbc27)"
        /// "{0x382c74c3, 0x721d, 0x4f34, { 0x80, 0xe5, 0x57, 0x65, 0x7b, 0x6c, 0xbc, 0x27 }}"
        /// </remarks>
        /// <param name="s">The GUID you want to attempt to convert.</param>
        /// <param name="result">It contains the GUID.</param>
        /// <returns>True if the string was successfully parsed</returns>
        public bool TryParse(string s, out Guid result)
        {
            // A null input throws instead of returning false.
            if (s == null)
                throw new ArgumentNullException("s");

            // Three forms are accepted: 32 hex digits; the dashed form, optionally in braces or
            // parentheses; and the hex-list form. The Guid constructor does the actual conversion.
            Regex format =
                new Regex("^[A-Fa-f0-9]{32}$|" +
                          "^({|\\()?[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}(}|\\))?$|" +
                          "^({)?[0xA-Fa-f0-9]{3,10}(, {0,1}[0xA-Fa-f0-9]{3,6}){2}, {0,1}({)([0xA-Fa-f0-9]{3,4}, {0,1}){7}[0xA-Fa-f0-9]{3,4}(}})$");
            Match match = format.Match(s);
            if (match.Success)
            {
                result = new Guid(s);
                return true;
            }
            else
            {
                result = Guid.Empty;
                return false;
            }
        }

        #endregion

        #endregion
    }
}
