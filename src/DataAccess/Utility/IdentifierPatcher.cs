namespace DataAccessLibrary.DataAccess.Utility
{
    public class IdentifierPatcher
    {
        internal IdentifierPatcher()
        {
        }

        public static IdentifierPatcher Instance { get; } = new IdentifierPatcher();

        private int counter;

        /// <summary>
        /// Shortens an identifier longer than maxLength: the first skipPrefixLength characters
        /// ("FK_") stay, then firstPartLength characters of the rest and its end; addCounter puts
        /// a number before the end so that shortened names stay apart. Delimiters are dropped.
        /// </summary>
        public void PatchIdentifier(ref string identifier, int skipPrefixLength, bool addCounter, int maxLength, int firstPartLength)
        {
            if (identifier == null)
            {
                return;
            }
            identifier = identifier.Replace("[", "").Replace("]", "").Replace("\"", "");
            if (identifier.Length <= maxLength)
            {
                return;
            }
            string prefix = identifier.Substring(0, skipPrefixLength);
            string rest = identifier.Substring(skipPrefixLength);
            string number = addCounter ? (++counter).ToString() : "";
            int firstPart = System.Math.Min(firstPartLength, maxLength - skipPrefixLength - number.Length);
            int lastPart = maxLength - skipPrefixLength - number.Length - firstPart;
            identifier = prefix + rest.Substring(0, firstPart) + number + rest.Substring(rest.Length - lastPart);
        }
    }
}
