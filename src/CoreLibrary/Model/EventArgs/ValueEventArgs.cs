namespace CoreLibrary.Model.EventArgs
{
    /// <summary>
    /// Event data carrying one value.
    /// </summary>
    public class ValueEventArgs<T> : System.EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
