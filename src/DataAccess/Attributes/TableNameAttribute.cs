namespace DataAccessLibrary.DataAccess.Attributes
{
    /// <summary>
    /// The table-name attribute that generated link classes carry; the mapper reads it as the
    /// Model.Models one.
    /// </summary>
    public class TableNameAttribute : Model.Models.Attributes.TableNameAttribute
    {
        public TableNameAttribute(string tableName) : base(tableName)
        {
        }
    }
}
