using System.Collections.Generic;

namespace DataAccessLibrary.Utility.Base.WebForms
{
    /// <summary>
    /// Field values of the current record, by name; a missing name reads as null. Instance is the
    /// one of the current page.
    /// </summary>
    public class PageValueType : Dictionary<string, object>
    {
        public static PageValueType Instance
        {
            get
            {
                if (PageValueUtility.Instance.Item["PageValueType"] == null)
                {
                    PageValueUtility.Instance.Item["PageValueType"] = new PageValueType();
                }
                return (PageValueType)PageValueUtility.Instance.Item["PageValueType"];
            }
        }

        public PageValueType PageValue
        {
            get { return this; }
        }

        public new object this[string key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }
}
