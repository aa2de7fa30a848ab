namespace DataAccessLibrary.Database.DataTableViewEdit
{
      #region Using Directives

      using System;
      using System.Collections.Generic;
      using System.Reflection;
      using Model.Models.Collections;
      using global::DataAccessLibrary.Utility.Base.WebForms;
      using global::DataAccessLibrary.Utility.Reflection;

      #endregion

      /// <summary>
      /// Serializable so derived data definitions can be kept in session or page state.
      /// </summary>
      [Serializable]
      public abstract class BaseData
      {
            #region Data

                  /// <summary>
                  /// Created lazily by CommonArea and then reused for the life of the instance.
                  /// </summary>
                  private CommonAreaType _commonArea;

            #endregion

            #region Constructor

                  protected BaseData()
                  {
                  }

            #endregion

            #region Private Properties

                  /// <summary>
                  /// For enhancements reason the serialization process of a DataTableDefinition object his has been put into a 
                  /// page probert. The property that hold the type of object is usually named m_TableType.
                  /// 
                  /// If you set m_TableType the propery is stored in the session state. The return value of this property is 
                  /// the type of the object for which this Data is created.
                  /// </summary>
                  protected Dictionary<string, Type> TableTypeProperty
                  {
                        // The key is built from MethodBase.GetCurrentMethod().DeclaringType, which
                        // here is always BaseData, so every derived class shares one session
                        // entry.
                        get
                        {
                              return (Dictionary<string, Type>)PageValueUtility.Instance
                                                      .SessionValue[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_TableType"];
                        }
                        set
                        {
                              PageValueUtility.Instance
                                                      .SessionValue[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_TableType"] = value;
                        }
                  }

                  /// <summary>
                  /// Shares one session entry across all derived types for the same reason as
                  /// TableTypeProperty.
                  /// </summary>
                  private Dictionary<string, Type> TableRowTypeProperty
                  {
                        get
                        {
                              return (Dictionary<string, Type>)PageValueUtility.Instance.SessionValue[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_TableRowType"];
                        }
                        set { PageValueUtility.Instance.SessionValue[MethodBase.GetCurrentMethod().DeclaringType?.FullName + "m_TableRowType"] = value; }
                  }

            #endregion

            #region Public properties

                  /// <summary>Provides commonArea values</summary>
                  public CommonAreaType CommonArea
                  {
                        // TableOrPageName is taken from TableName only on first access, so later
                        // changes to TableName are not reflected.
                        get
                        {
                              return _commonArea ?? (_commonArea = new CommonAreaType {TableOrPageName = TableName});
                        }
                  }

                  /// <summary>
                  /// Creates and stores an empty dictionary in session on first read, so later
                  /// reads return the same instance.
                  /// </summary>
                  public Dictionary<string, Type /** DataTable **/> TableType => TableTypeProperty ??
                                                                                 (TableTypeProperty = new Dictionary<string, Type>());

                  public Dictionary<string, Type /** DataRow **/> TableRowType => TableRowTypeProperty ??
                                                                                  (TableRowTypeProperty = new Dictionary<string, Type>());

                  /// <summary>
                  /// Reads the static "AssociatedTableName" field of the runtime type through
                  /// reflection, so the value is shared by every instance of that type.
                  /// </summary>
                  public virtual string TableName
                  {
                        get
                        {
                              return
                                    (string)ReflectionExecuter.Instance.GetFieldValue(GetType(), "AssociatedTableName", typeof(string));
                        }
                        set
                        {
                              // Writes to the static field, which changes the name for all
                              // instances of the type.
                              ReflectionExecuter.Instance.SetFieldValue(GetType(), "AssociatedTableName", typeof(string), value);
                        }
                  }

            #endregion

            #region Associated Table

                  /// <summary>
                  /// For a given dataTable (FdataTable or DataTable have to be instancied before for avoiding errors) returns the 
                  /// table name
                  /// </summary>
                  /// <param name="table">dataTable to be asked the table name value</param>
                  /// <returns>table name </returns>
                  public string GetAssociatedTableName(Type table)
                  {
                        // Works on any type that declares an AssociatedTableName string field; the
                        // result depends on the static field of the type passed in.
                        return (string)ReflectionExecuter.Instance.GetFieldValue(table, "AssociatedTableName", typeof(string));
                  }

                  public string GetTableNameStatic(Type rowType)
                  {
                        return (string)ReflectionExecuter.Instance.GetFieldValue(rowType, "AssociatedTableName", typeof(string));
                  }

                  public void SetTableNameStatic(Type rowType, string value)
                  {
                        ReflectionExecuter.Instance.SetFieldValue(rowType, "AssociatedTableName", typeof(string), value);
                  }

            #endregion
      }
}
