/*
 * Exposes one shared object through which callers reach a PageValueType kept in PageValueUtility's
 * Item store under the key "DataCommonArea", creating it on first read when that slot is empty.
 */
namespace DataAccessLibrary.Database.DataTableViewEdit
{
      #region Using Directives

      using System.Collections.Generic;
      using global::DataAccessLibrary.Utility.Base.WebForms;

      #endregion

      public class DataCommonAreaUtility
      {
            #region Private Constructor

                  /// <summary>
                  /// Private, so the static Instance is the only object of this class.
                  /// </summary>
                  private DataCommonAreaUtility()
                  {
                  }

            #endregion

            #region Public Property

                  public PageValueType DataCommonArea
                  {
                        get
                        {
                              // On first access a new PageValueType is stored.
                              if (PageValueUtility.Instance.Item["DataCommonArea"] == null)
                              {
                                    PageValueUtility.Instance.Item["DataCommonArea"] = new PageValueType();
                              }
                              return (PageValueType)PageValueUtility.Instance.Item["DataCommonArea"];
                        }
                        // Replaces the stored value; assigning null makes the next read store and
                        // return a new PageValueType.
                        set { PageValueUtility.Instance.Item["DataCommonArea"] = value; }
                  }

            #endregion

            #region Static Initialization

                  /// <summary>
                  /// Created once and shared by every caller; the PageValueType itself lives in the
                  /// Item store, not in this object.
                  /// </summary>
                  public static DataCommonAreaUtility Instance { get; } = new DataCommonAreaUtility();

            #endregion
      }
}
