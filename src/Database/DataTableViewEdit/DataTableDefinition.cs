namespace DataAccessLibrary.Database.DataTableViewEdit
{
      #region Using Directives

      using System;
      using System.ComponentModel;
      using System.Data;
      using System.Data.Common;
      using DataAccess;
      using DataAccess.DataBaseSchema;
      using global::DataAccessLibrary.Utility.Database.Visualization;

      #endregion

      /// <summary>
      /// Most members forward to PagingHelper, which keeps the paging state, SQL, parameters and
      /// key bounds.
      /// </summary>
      [Serializable]
      public class DataTableDefinition : BaseData, IListSource
      {
            protected PagingHelper PagingHelperField;

            public virtual System.Collections.Generic.Dictionary<string /** ColumnName **/, AssociatedField> Decodes { get; } = new System.Collections.Generic.Dictionary<string, AssociatedField>();

            /// <summary>
            /// The constructor ignores its arguments; it only hooks up PagingHelper, and callers
            /// must set Where, WhereParameters and the order through properties.
            /// </summary>
            public DataTableDefinition(Type dataTableRowType, string orderBy, string where, DbParameter[] whereParameters)
            {
                  Construct();
            }

            public DataTableDefinition(Type rigaTabella, string where, DbParameter[] whereParameters)
                  : this(rigaTabella, new DataTableDefinition().GetDefaultOrderBy(rigaTabella), where, whereParameters)
            {
            }

            protected DataTableDefinition()
            {
            }


            /// <summary>Table name</summary>
            public override string TableName
            {
                  get
                  {
                        return base.TableName;
                  }
                  // PagingHelper is updated first so that both hold the same name once the static
                  // field is written.
                  set
                  {
                        PagingHelper.TableName = value;
                        base.TableName = value;
                  }
            }

            /// <summary>WHERE conditions parameters</summary>
            public DbParameter[] WhereParameters
            {
                  get
                  {
                        return PagingHelper.WhereParameters;
                  }
                  set
                  {
                        PagingHelper.WhereParameters = value;
                  }
            }

            /// <summary>WHERE conditions</summary>
            public string Where
            {
                  get
                  {
                        return PagingHelper.Where;
                  }
                  set
                  {
                        PagingHelper.Where = value;
                  }
            }

            /// <summary>SQL SELECT statement (base select command relating to paged data, without subquery paging parameters)</summary>
            public string SqlSelectBase
            {
                  get
                  {
                        return PagingHelper.SqlSelectBase;
                  }
                  set
                  {
                        PagingHelper.SqlSelectBase = value;
                  }
            }

            /// <summary>SQL SELECT statement with SubQuery for paging: this is the SQL effectively used for data retrieval</summary>
            public string SqlSelect
            {
                  get
                  {
                        return PagingHelper.SqlSelect;
                  }
                  set
                  {
                        PagingHelper.SqlSelect = value;
                  }
            }

            /// <summary>Sort direction. Ascending or Descending</summary>
            public SortDirection SortDirection
            {
                  get
                  {
                        return PagingHelper.SortDirection;
                  }
                  set
                  {
                        PagingHelper.SortDirection = value;
                  }
            }

            /// <summary>Number of rows per page</summary>
            public int RowsPerPage
            {
                  get
                  {
                        return PagingHelper.RowsPerPage;
                  }
                  set
                  {
                        PagingHelper.RowsPerPage = value;
                  }
            }

            /// <summary>Number of rows per page with no move to the first page performed</summary>
            public int RowsPerPageNoMoveFirst
            {
                  get
                  {
                        return PagingHelper.RowsPerPageNoMoveFirst;
                  }
                  set
                  {
                        PagingHelper.RowsPerPageNoMoveFirst = value;
                  }
            }

            /// <summary>The table key name(s)</summary>
            public virtual string[] PrimaryKeys
            {
                  get
                  {
                        return SchemaUtility.Instance.Metadata[TableName].PrimaryKeys;
                  }
            }

            /// <summary>Original Where conditions</summary>
            public string OriginalWhere
            {
                  get
                  {
                        return PagingHelper.OriginalWhere;
                  }
                  set
                  {
                        PagingHelper.OriginalWhere = value;
                  }
            }

            /// <summary>Original Where parameters conditions</summary>
            public DbParameter[] OriginalWhereParameters
            {
                  get
                  {
                        return PagingHelper.OriginalWhereParameters;
                  }
                  set
                  {
                        PagingHelper.OriginalWhereParameters = value;
                  }
            }

            /// <summary>Minimum value for each key field</summary>
            public object[] MinValues
            {
                  get
                  {
                        return PagingHelper.MinValues;
                  }
                  set
                  {
                        PagingHelper.MinValues = value;
                  }
            }

            /// <summary>Maximum value for each key field</summary>
            public object[] MaxValues
            {
                  get
                  {
                        return PagingHelper.MaxValues;
                  }
                  set
                  {
                        PagingHelper.MaxValues = value;
                  }
            }

            /// <summary>Key names usedin paging.</summary>
            public string[] KeyNames
            {
                  get
                  {
                        return PagingHelper.FieldNames;
                  }
                  set
                  {
                        PagingHelper.FieldNames = value;
                  }
            }

            /// <summary>Completes common are keys values by the DataRow</summary>
            public void CompleteCommonAreaKeyValuesBySelect()
            {
                  PagingHelper.CompleteCommonAreaKeyValuesBySelect();
            }

            /// <summary>Delete the row with give primary key</summary>
            /// <param name="primaryKeyValues">Primary key values</param>
            public int Delete(params object [] primaryKeyValues)
            {
                  return PagingHelper.Delete(primaryKeyValues);
            }

            /// <summary>Generates the select query for retrieving data from the database, creating the subquery for paging</summary>
            public void GenerateSelect()
            {
                  PagingHelper.GenerateSelect();
            }

            /// <summary>Retrieves the data by executing the select query and inserting the data into a dataset</summary>
            /// <param name="selectString">The data SELECT</param>
            /// <param name="dataReader">Data reader</param>
            /// <param name="dataSet">Output dataset with data</param>
            /// <param name="sorts">The sorting string</param>
            public void GetDataSet(string selectString, DbDataReader dataReader, ref DataSet dataSet, out string sorts)
            {
                  // Takes the text after the last "ORDER BY" plus one space (8 + 1 = 9
                  // characters); if no "ORDER BY" is present, LastIndexOf returns -1 and the
                  // substring starts at index 8.
                  sorts = selectString.Substring(selectString.LastIndexOf("ORDER BY", StringComparison.Ordinal) + 9);

                  // Strips the closing parenthesis of the paging subquery and any trailing WHERE
                  // so that only the column list remains.
                  if (sorts.Contains(")"))
                  {
                        sorts = sorts.Substring(0, sorts.LastIndexOf(")", StringComparison.Ordinal));
                  }

                  if (sorts.Contains(" WHERE"))
                  {
                        sorts = sorts.Substring(0, sorts.LastIndexOf(" WHERE", StringComparison.Ordinal));
                  }

                  // Primary keys are appended to the sort so the ordering is total and paging
                  // stays stable, and the direction is applied to the result.
                  sorts = PagingHelper.PutOrderBy(PagingHelper.CompleteOrderBy(PrimaryKeys, sorts),
                                                  PagingHelper.SortDirection == SortDirection.Descending, PrimaryKeys);

                  if (dataReader != null)
                  {
                        DataTable table;

                        // When dataSet is null a new one is created holding a single table named
                        // after TableName; otherwise Tables[0] of the caller's dataset is reused
                        // and its rows cleared.
                        if (dataSet == null)
                        {
                              table = new DataTable {TableName = TableName};
                              dataSet = new DataSet();
                              dataSet.Tables.Add(table);
                        }

                        table = dataSet.Tables[0];
                        table.Rows.Clear();
                        // OverwriteChanges replaces row values and discards pending edits; the
                        // reader is closed afterwards.
                        dataSet.Load(dataReader, LoadOption.OverwriteChanges, table);
                        dataReader.Close();
                  }
                  else if (dataSet != null && dataSet.Tables[0].TableName == TableName)
                  {
                        var currentDataTable = dataSet.Tables[0];

                        PagingHelper.LoadMinMaxValues(currentDataTable);
                  }
            }

            /// <summary>
            /// Retrieves the data by executing the select query and inserting the data on the data table of the form (DataSet)
            /// </summary>
            /// <param name="dataSet">Dataset</param>
            /// <param name="dataReader">Output dataReader</param>
            /// <returns>The Dataset argument</returns>
            public DataSet GetDataSet(DataSet dataSet, out DbDataReader dataReader)
            {
                  dataReader = null;
                  try
                  {
                        PagingHelper.DataSet = dataSet;

                        // Queries only when there is no dataset or its first table belongs to
                        // another table; otherwise the cached data is returned unchanged.
                        if (PagingHelper.DataSet == null || PagingHelper.DataSet.Tables[0].TableName != TableName)
                        {
                              var parameters = PagingHelper.JoinParameters();
                              dataReader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(PagingHelper.SqlSelect,
                                                                                                    CommandType.Text, parameters);
                        }
                        // Parameters are rebuilt on both the success and the failure path so that
                        // duplicated or null entries added by JoinParameters do not carry over.
                        PagingHelper.RecreateParameters();
                  }
                  catch (Exception)
                  {
                        PagingHelper.RecreateParameters();
                        // The original exception is replaced by DataBase.Instance.DbError.
                        throw DataBase.Instance.DbError;
                  }

                  var currData = PagingHelper.DataSet;
                  // The reader is closed before returning, so the out value is always closed when
                  // not null.
                  if (dataReader != null && !dataReader.IsClosed)
                  {
                        dataReader.Close();
                  }

                  return currData;
            }

            /// <summary>Provides the default OrderBy value to be used for a DataTable in its constructor</summary>
            /// <param name="rigaTabella">Data table row type</param>
            /// <returns>The OrderBy value</returns>
            public string GetDefaultOrderBy(Type rigaTabella)
            {
                  // The default order is stored under the key "<table name>ORDERBY".
                  var propertyName = GetTableNameStatic(rigaTabella) + "ORDERBY";

                  return PagingHelper.GetDefaultOrderBy(propertyName);
            }


            /// <summary>Retrieves a field value given a row number into the DataTable field</summary>
            /// <param name="rowNumber">Row number</param>
            /// <param name="fieldName">Field name</param>
            /// <returns>The value</returns>
            public object GetFieldValue(int rowNumber, string fieldName)
            {
                  return PagingHelper.GetFieldValue(rowNumber, fieldName);
            }

            /// <summary>
            /// Returns true when any primary key has no value in CommonArea; with no primary keys
            /// it returns false.
            /// </summary>
            public bool IsNotFromDetails()
            {
                  foreach (var s in PrimaryKeys)
                  {
                  if (CommonArea[s] == null)
                  {
                        return true;
                  }
                  }

                   return false;
            }

            public void LoadMinMaxValues(DataTable dataTable)
            {
                  PagingHelper.LoadMinMaxValues(dataTable);
            }

            /// <summary>
            /// Subscribed to PagingHelper.MoveCurrentPrepared in Construct; override it to react
            /// before a move to the current item.
            /// </summary>
            public virtual void m_PagingHelper_MoveCurrentPrepared(object sender, PagingHelper.MoveCurrentPreparedEventArgs e)
            {
            }

            /// <summary>Move to the current item on the table</summary>
            /// <param name="b">True if has to verified the existance of the item to OperationNotAccomplished log flag if not found</param>
            public void MoveCurrent(bool b)
            {
                  PagingHelper.MoveCurrent(b, PrimaryKeys, Decodes);
            }

            /// <summary>See MoveCurrent. Does't move the DataTable record pointer. Used by UpdateCurrent</summary>
            public string MoveCurrentCore(out DbParameter[] parameters)
            {
                  return PagingHelper.MoveCurrentCore(out parameters, PrimaryKeys, Decodes);
            }

            /// <summary>Move after deleting to the current item in the table</summary>
            /// <param name="haveToResetPageValue">If true the PagingHelper property IsStateRestedByDelete name is setted to true</param>
            public void MoveCurrentDelete(bool haveToResetPageValue)
            {
                  PagingHelper.MoveCurrentDelete(haveToResetPageValue, PrimaryKeys, Decodes);
            }

            /// <summary>Move to the first page or item of the table</summary>
            public void MoveFirst()
            {
                  // MoveFirst rebuilds the query from the current state, and the new SELECT must
                  // be stored back into PagingHelper.Select.
                  PagingHelper.MoveFirst(PagingHelper.OrderBy, SortDirection, out var newSelect, out var pars, Where,
                                         SqlSelectBase, TableName, PagingHelper.GeneratedFieldNames, KeyNames, MinValues, MaxValues,
                                         RowsPerPage, PrimaryKeys, Decodes);

                  PagingHelper.Select = newSelect;
            }

            /// <summary>Move to the last page or item of the DataTable</summary>
            public void MoveLast()
            {
                  PagingHelper.MoveLast(PrimaryKeys, Decodes);
            }

            /// <summary>Move to the next page or item of the DataTable</summary>
            public void MoveNext()
            {
                  PagingHelper.MoveNext(PrimaryKeys, Decodes);
            }

            /// <summary>
            /// Argument order differs from the other Move methods: Decodes comes first, then
            /// PrimaryKeys.
            /// </summary>
            public void MoveNextIncludeCurrent()
            {
                  PagingHelper.MoveNextIncludeCurrent(Decodes, PrimaryKeys);
            }

            /// <summary>Move the the previous page or item of the DataTable</summary>
            public void MovePrevious()
            {
                  PagingHelper.MovePrevious(PrimaryKeys, Decodes);
            }


            /// <summary>Prepare data for move operation with setting of some query variables and lowering the DataTable record pointer</summary>
            /// <param name="hasToSetKeys">Weter to
            ///                            set the keys or not</param>
            public void PrepareDoMove(bool hasToSetKeys)
            {
                  PagingHelper.PrepareDoMove(hasToSetKeys, PagingHelper.OrderBy);
            }

            /// <summary>
            /// Restores the parameters by freeing space in case there are some unused (null) or duplicated (when doing Find of the same field more than one time)
            /// </summary>
            public void RecreateParameters()
            {
                  PagingHelper.RecreateParameters();
            }

            /// <summary>Set the deafult row the ordering value</summary>
            /// <param name="rigaTabella">Data table referred ot the default oreder by</param>
            /// <param name="value">The value</param>
            public void SetDefaultOrderBy(Type rigaTabella, string value)
            {
                  var propertyName = GetTableNameStatic(rigaTabella) + "ORDERBY";

                  PagingHelper.SetDefaultOrderBy(value, propertyName);
            }

            #region Construct

                  /// <summary>
                  /// Called only from the public constructor; the protected one skips it, so no
                  /// handler is attached there.
                  /// </summary>
                  private void Construct()
                  {
                        if (PagingHelper != null)
                        {
                              PagingHelper.TableName = base.TableName;
                              PagingHelper.MoveCurrentPrepared += m_PagingHelper_MoveCurrentPrepared;
                        }
                  }

            #endregion

            /// <summary>Provides the helper used for paging reng custom data</summary>
            public virtual PagingHelper PagingHelper
            {
                  get
                  {
                        // Created lazily; derived classes may override PagingHelper to supply
                        // their own instance.
                        PagingHelperField ??= PagingHelper.Create();

                        return PagingHelperField;
                  }
            }

            /// <summary>IListSource interface property</summary>
            public bool ContainsListCollection
            {
                  // False tells binding that GetList returns the rows themselves, not a list of
                  // lists.
                  get
                  {
                        return false;
                  }
            }

            /// <summary>IListSource interface method</summary>
            /// <returns>The list</returns>
            public System.Collections.IList GetList()
            {
                  var data = new DataTable();
                  data.BeginLoadData();

                  DbDataReader dataReader = null;

                  try
                  {
                        // Execution of the data query

                        var parameters = PagingHelper.JoinParameters();
                        dataReader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(PagingHelper.SqlSelect,
                                                                                              CommandType.Text, parameters);
                        PagingHelper.RecreateParameters();
                  }
                  catch (Exception)
                  {
                        // Query errors are swallowed here, so binding gets an empty view rather
                        // than an exception.
                        PagingHelper.RecreateParameters();
                  }

                  if (dataReader != null)
                  {
                        var space = dataReader.Read();

                        // Columns are added only when at least one row is returned, so an empty
                        // result gives a view with no columns.
                        if (space)
                        {
                              for (var i = 0; i <= dataReader.FieldCount - 1; i++)
                              {
                                    data.Columns.Add(new DataColumn(dataReader.GetName(i), dataReader.GetFieldType(i)));
                              }

                              while (space)
                              {
                                    var row = data.NewRow();
                                    for (var i = 0; i <= dataReader.FieldCount - 1; i++)
                                    {
                                          row[i] = dataReader.GetValue(i);
                                    }

                                    data.Rows.Add(row);
                                    space = dataReader.Read();
                              }
                        }
                        dataReader.Close();
                  }

                  data.EndLoadData();

                  // The DefaultView is returned so bound controls can sort and filter without
                  // requerying.
                  var view = data.DefaultView;

                  if (dataReader != null && !dataReader.IsClosed)
                  {
                        dataReader.Close();
                  }

                  return view;
            }
      }
}
