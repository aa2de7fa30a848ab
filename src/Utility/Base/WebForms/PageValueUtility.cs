using System.Data;

namespace DataAccessLibrary.Utility.Base.WebForms
{
    /// <summary>
    /// Values of the current page (Item), of the session (SessionValue) and the page's DataSet.
    /// </summary>
    public class PageValueUtility
    {
        internal PageValueUtility()
        {
        }

        public static PageValueUtility Instance { get; } = new PageValueUtility();

        public StateBag Item { get; } = new StateBag();

        public StateBag SessionValue
        {
            get { return HttpContext.Instance.Session; }
        }

        public DataSet PageValueDataSet
        {
            get { return (DataSet)Item["PageValueDataSet"]; }
            set { Item["PageValueDataSet"] = value; }
        }
    }
}
