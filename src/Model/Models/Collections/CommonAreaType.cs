namespace DataAccessLibrary.Model.Models.Collections
{
    /// <summary>
    /// The common-area values seen from one table or page; a missing key reads as null.
    /// </summary>
    public class CommonAreaType
    {
        public string TableOrPageName { get; set; }

        public object this[string key]
        {
            get { return global::DataAccessLibrary.Database.DataTableViewEdit.DataCommonAreaUtility.Instance.DataCommonArea[key]; }
        }
    }
}
