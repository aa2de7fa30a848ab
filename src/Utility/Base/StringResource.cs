namespace DataAccessLibrary.Utility.Base
{
    /// <summary>
    /// Message texts. The library ships no resource files, so a text is its own message.
    /// </summary>
    public class StringResource
    {
        internal StringResource()
        {
        }

        public static StringResource Instance { get; } = new StringResource();

        public string GetString(string text)
        {
            return text;
        }
    }
}
