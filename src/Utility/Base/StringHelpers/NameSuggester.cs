using System.Collections.Generic;
using DataAccessLibrary.Extenders.Base;

namespace DataAccessLibrary.Utility.Base.StringHelpers
{
    /// <summary>
    /// Naming rules for generated tables and columns: key suffix, prefixes, excluded words.
    /// </summary>
    public class NameSuggester
    {
        internal NameSuggester()
        {
        }

        public static NameSuggester Instance { get; } = new NameSuggester();

        public string IdSuffix { get; } = "ID";

        public int PrefixLenght { get; } = 3;

        public List<string> NamesToExcludeInPrefixes { get; } = new List<string> { "Type" };

        /// <summary>
        /// "Customer" gives "Cus_".
        /// </summary>
        public string GetPrefix(string name)
        {
            return name.PrefixFromName(PrefixLenght) + "_";
        }

        /// <summary>
        /// "Customer", "Name" gives "Cus_Name".
        /// </summary>
        public string GetTableOrFieldName(string nameForPrefix, string name)
        {
            return GetPrefix(nameForPrefix) + name;
        }

        /// <summary>
        /// Moves an excluded word found inside the name to its end: "OrderTypeList" gives
        /// "OrderListType".
        /// </summary>
        public string RemoveNamesToExcludeToEnd(string name)
        {
            foreach (string word in NamesToExcludeInPrefixes)
            {
                int index = name.IndexOf(word, System.StringComparison.Ordinal);
                if (index > 0 && !name.EndsWith(word))
                {
                    name = name.Remove(index, word.Length) + word;
                }
            }
            return name;
        }
    }
}
