namespace DataAccessLibrary.Utility.Base.Array
{
    public static class ArrayHelper<T>
    {
        /// <summary>
        /// Copies as many items as both arrays hold into destination and returns it; a null source
        /// copies nothing.
        /// </summary>
        public static T[] CopyArray(T[] source, T[] destination)
        {
            if (source != null)
            {
                System.Array.Copy(source, destination, System.Math.Min(source.Length, destination.Length));
            }
            return destination;
        }
    }
}
