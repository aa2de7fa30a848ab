namespace DataAccessLibrary.Utility.CodeGeneration
{
    /// <summary>
    /// The context handed to the member generators.
    /// </summary>
    public class ProxyGenerator
    {
        internal ProxyGenerator()
        {
        }

        public static ProxyGenerator Instance { get; } = new ProxyGenerator();
    }
}
