/*
 * Builds, runs and caches the paging SQL for one table, showing RowsPerPage rows at a time and
 * moving to the first, last, next or previous page or to the current record. GenerateSelect
 * assembles SqlSelectBase from the schema field list, the filter, a filter stored in session and
 * an ORDER BY clause. MoveFirst, MoveLast, MoveNext and MovePrevious raise MoveCurrentPrepared
 * through PrepareDoMove, then leave the built statement in Select and Parameters, which
 * GetDataReader runs. MinValues and MaxValues hold the key bounds of the page shown, parallel to
 * FieldNames. They are filled from a loaded page by LoadMinMaxValues or from DataCommonArea by
 * MoveCurrent. Much of the state lives in the DataCommonArea, page-value and session singletons,
 * so TableName, FieldNames and SqlSelectBase must be set before any move.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Model.Base.Exceptions;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Base;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.Base.Array;
using DataAccessLibrary.Utility.Database.Visualization;

// ReSharper disable once CheckNamespace
namespace DataAccessLibrary.Database.DataTableViewEdit
{
    public partial class PagingHelper
    {
        #region public constructor

        /// <summary>
        /// Sets only the table name and the TableUtil helper; FieldNames, SqlSelectBase, OrderBy
        /// and the generated field lists stay unset until GenerateSelect runs or the caller assigns
        /// them.
        /// </summary>
        public PagingHelper(string tableName)
        {
            TableName = tableName;
            _tableUtil = new TableUtil();
        }

        #endregion

        #region protected fields

        /// <summary>
        /// Key fields that drive paging; MinValues and MaxValues are indexed in step with this
        /// array, and LoadMinMaxValues cuts it down to the columns a loaded page contains.
        /// </summary>
        protected string[] FieldNamesField;

        /// <summary>
        /// Until a page size is set, int.MaxValue is passed on as the row count, so the TOP clause
        /// built in MoveFirstCore sets no practical limit.
        /// </summary>
        protected int RowsPerPageField = int.MaxValue;

        #endregion

        #region protected constructor

        /// <summary>
        /// Leaves TableName null, so RowsPerPage's setter and PrimaryKeys, which look up schema
        /// metadata by TableName, cannot be used until it is assigned.
        /// </summary>
        protected PagingHelper()
        {
            _tableUtil = new TableUtil();
        }

        #endregion

        #region public event

        /// <summary>
        /// PrepareDoMove raises this with typeof(PagingHelper) as the sender, not the instance, so
        /// handlers cannot tell which helper raised it.
        /// </summary>
        public event EventHandler<MoveCurrentPreparedEventArgs> MoveCurrentPrepared;

        #endregion

        #region public class

        /// <summary>
        /// Carries PrepareDoMove's flag and the ordering text with the ORDER BY keyword and the
        /// outer identifier delimiters removed.
        /// </summary>
        public class MoveCurrentPreparedEventArgs : EventArgs
        {
            #region public constructor

            public MoveCurrentPreparedEventArgs(bool hasToSetKey, string tmpOrderBy)
            {
                TmpOrderBy = tmpOrderBy;
                HasToSetKey = hasToSetKey;
            }

            #endregion

            #region public properties

            public bool HasToSetKey { get; set; }

            public string TmpOrderBy { get; set; }

            #endregion
        }

        #endregion

        #region private fields

        /// <summary>
        /// Created in both constructors, so it is never null; it builds the paging command text,
        /// joins parameter arrays and maps key names to column names.
        /// </summary>
        private readonly TableUtil _tableUtil;

        private object[] _maxValues;

        private object[] _minValues;

        private DbParameter[] _originalWhereParameters;

        private string _where;

        private DbParameter[] _whereParameters;

        #endregion

        #region public properties

        public string Select { get; set; }

        public DbParameter[] Parameters { get; set; }

        public SortDirection SortDirection { get; set; }

        public string Where
        {
            get { return _where ?? (_where = ""); }
            set { _where = value; }
        }

        /// <summary>
        /// Lazily creates an all-null array as long as FieldNames, or empty when FieldNames is
        /// null; for two key fields the first read gives [null, null]. The array is created once
        /// and not resized when FieldNames changes, so code that changes FieldNames assigns new
        /// arrays, as LoadMinMaxValues and MoveCurrent do.
        /// </summary>
        public object[] MinValues
        {
            get
            {
                if (_minValues == null)
                {
                    int length = FieldNamesField != null ? FieldNamesField.Length : 0;
                    _minValues = new object[length];
                }

                return _minValues;
            }
            set { _minValues = value; }
        }

        /// <summary>
        /// Same lazy sizing as MinValues; this array is the upper bound of the page, taken from its
        /// last row.
        /// </summary>
        public object[] MaxValues
        {
            get
            {
                if (_maxValues == null)
                {
                    int length = FieldNamesField != null ? FieldNamesField.Length : 0;
                    _maxValues = new object[length];
                }

                return _maxValues;
            }
            set { _maxValues = value; }
        }

        public string OriginalWhere { get; set; }


        /// <summary>
        /// Each read builds new AnsiString parameters from the stored SourceColumn and Value pairs,
        /// so changing a returned parameter does not touch the stored array; a null array is
        /// returned as null.
        /// </summary>
        public DbParameter[] OriginalWhereParameters
        {
            get
            {
                if (_originalWhereParameters != null)
                {
                    DbParameter[] parameters = new DbParameter[_originalWhereParameters.Length];
                    for (int i = 0; i < _originalWhereParameters.Length; i++)
                    {
                        parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(_originalWhereParameters[i].SourceColumn, DbType.AnsiString,
                            _originalWhereParameters[i].Value);
                    }
                    return parameters;
                }

                return _originalWhereParameters;
            }
            set { _originalWhereParameters = value; }
        }

        /// <summary>
        /// Never returns null: an empty array is put in place and kept, so JoinParameters can
        /// always pass it on.
        /// </summary>
        public DbParameter[] WhereParameters
        {
            get { return _whereParameters ?? (_whereParameters = new DbParameter[0]); }
            set { _whereParameters = value; }
        }

        /// <summary>
        /// Reads return the built paging statement in Select when one exists, else SqlSelectBase;
        /// the setter writes SqlSelectBase only, so an assignment has no effect on reads while
        /// Select is non-null.
        /// </summary>
        public string SqlSelect
        {
            get { return Select ?? SqlSelectBase; }
            set { SqlSelectBase = value; }
        }

        public string SqlSelectBase { get; set; }

        public List<string> GeneratedFieldNames { get; set; }

        public string OrderBy { get; set; }

        public List<string> OriginalFieldNames { get; set; }

        public string CustomSort { get; set; }
        public SortDirection CustomSortDirection { get; set; }

        public bool Added { get; set; }

        public string[] FieldNames
        {
            get { return FieldNamesField; }
            set { FieldNamesField = value; }
        }

        /// <summary>
        /// Setting the page size goes through SetRowsPerPage, which checks the value and rebuilds
        /// Select and Parameters for the first page, using the schema primary keys and no decodes.
        /// </summary>
        public virtual int RowsPerPage
        {
            get { return RowsPerPageField; }
            set {SetRowsPerPage(value, SchemaUtility.Instance.Metadata[TableName].PrimaryKeys, new Dictionary<string, AssociatedField>()); }
        }

        /// <summary>
        /// Stores the page size without rebuilding the statement; the field is written before the
        /// check, so a zero or negative value remains stored after the exception is thrown.
        /// </summary>
        public int RowsPerPageNoMoveFirst
        {
            get { return RowsPerPageField; }
            set {
                RowsPerPageField = value;
                if (value <= 0)
                {
                    throw new DataAccessLibraryException(StringResource.Instance.GetString("Il numero di righe per pagina deve essere positivo"));
                }
            }
        }

        public DataSet DataSet { get; set; }

        public string TableName { get; set; }

        #region protected properties
        /// <summary>
        /// Virtual, so a derived class can supply keys other than those in the schema metadata for
        /// TableName.
        /// </summary>
        protected virtual string[] PrimaryKeys => SchemaUtility.Instance.Metadata[TableName].PrimaryKeys;

        #endregion

        #endregion

        #region public methods

        /// <summary>
        /// Compares the given bounds, or MinValues when null, field by field with the
        /// DataCommonArea values and returns the first non-zero result, so earlier fields take
        /// precedence. The type passed to Compare comes from the bound value, else from the
        /// common-area value, else object. For bounds [5, "B"] against 5 and "C", the first field
        /// compares equal, so the result is that of comparing "B" with "C". The array must be at
        /// least as long as FieldNames.
        /// </summary>
        public int CompareKeys(object[] minValues)
        {
            object[] values = minValues ?? MinValues;
            for (int i = 0; i < FieldNames.Length; i++)
            {
                Type type = typeof(object);
                if (values[i] != null)
                {
                    type = values[i].GetType();
                }
                else if (DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]] != null)
                {
                    type = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]].GetType();
                }
                int result = DbConvertUtility.Instance.Compare(type, values[i], DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]]);

                if (result != 0) return result;
            }

            return 0;
        }

        /// <summary>
        /// Loads the rest of the current record when DataCommonArea lacks some key field but holds
        /// every primary key with a non-null value. For FieldNames [ID, NAME], keys [ID] and an
        /// area holding only ID = 7, it selects ID and NAME where ID matches, then writes each
        /// returned column back into the area by name.
        /// </summary>
        public void CompleteCommonAreaKeyValuesBySelect()
        {
            //Se non ho tutti i FieldNames nel DataCommonArea
            if (FieldNames.Length > PrimaryKeys.Length)
            {
                // Set when any field is missing, then cleared again when any primary key is
                // missing or null, because then the row cannot be located.
                bool goToSelect = false;
                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (string fieldName in FieldNames)
                {
                    if (!DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(fieldName))
                    {
                        goToSelect = true;
                        break;
                    }
                }
                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (string key in PrimaryKeys)
                {
                    if (!DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(key) || DataCommonAreaUtility.Instance.DataCommonArea[key] == null)
                    {
                        goToSelect = false;
                        break;
                    }
                }

                if (goToSelect)
                {
                    string select = "select ";
                    // Only the table name is delimited here; key columns appear by their
                    // SourceColumn, each compared with its own parameter and joined with AND.
                    string where = " FROM " + DataBase.Instance.BeginDelimiter + TableName + DataBase.Instance.EndDelimiter + " WHERE ";
                    DbParameter[] parameters = new DbParameter[PrimaryKeys.Length];

                    for (int i = 0; i < PrimaryKeys.Length; i++)
                    {
                        parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(PrimaryKeys[i], DbType.AnsiString,
                            DataCommonAreaUtility.Instance.DataCommonArea[PrimaryKeys[i]]);
                        if (i > 0)
                        {
                            where += " AND ";
                        }
                        where += parameters[i].SourceColumn + " = " + parameters[i].ParameterName;
                    }


                    for (int i = 0; i < FieldNames.Length; i++)
                    {
                        select += DataBase.Instance.BeginDelimiter + FieldNames[i] + DataBase.Instance.EndDelimiter;
                        if (i != FieldNames.Length - 1)
                        {
                            select += ",";
                        }
                    }

                    select = select + where;

                    // Only the first row is read; when no row matches, DataCommonArea is left as
                    // it was.
                    DbDataReader reader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(select, CommandType.Text, parameters);
                    if (reader.Read())
                    {
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            DataCommonAreaUtility.Instance.DataCommonArea[reader.GetName(j)] = reader[j];
                        }
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Appends each primary key the ordering does not already mention, so rows with equal sort
        /// values still come back in a fixed order. The test is a substring match, so a key ID
        /// counts as present in "ORDER BY USER_ID". With ConvertNamesToUpperCase the match ignores
        /// case and the key is appended upper-cased. For example " ORDER BY NAME" with key ID
        /// becomes " ORDER BY NAME, ID".
        /// </summary>
        public string CompleteOrderBy(string[] primaryKeys, string orderBy)
        {
            foreach (string primaryKey in primaryKeys)
            {
                if (DataBase.Instance.ConvertNamesToUpperCase)
                {
                    if (!orderBy.ToUpper().Contains(primaryKey.ToUpper()))
                    {
                        orderBy += ", " + primaryKey.ToUpper();
                    }
                }
                else
                {
                    if (!orderBy.Contains(primaryKey))
                    {
                        orderBy += ", " + primaryKey;
                    }
                }
            }

            return orderBy;
        }

        /// <summary>
        /// Wraps the parameter in a one-element array because ArrangeParameters works on arrays;
        /// the field names and types let it adjust the parameter before it is returned.
        /// </summary>
        public DbParameter CreateParameter(string columnName, object parameterValue, string[] fieldNames, Type[] fieldTypes)
        {
            DbParameter[] parameters = { ParameterUtility.Instance.GetParameter<DbParameter>(columnName, DbType.AnsiString, parameterValue) };
            ParameterUtility.Instance.ArrangeParameters(parameters, fieldNames, fieldTypes);

            return parameters[0];
        }

        /// <summary>
        /// Deletes the row whose primary keys equal the given values, taken in the order of
        /// PrimaryKeys, and returns SetDataWithDbParameters' result. Fewer values than keys throws
        /// IndexOutOfRangeException. A dotted table name is delimited part by part, so with [ and ]
        /// as delimiters "dbo.T" becomes [dbo].[T].
        /// </summary>
        public int Delete(params object[] primaryKeyValues)
        {
            string[] primaryKeys = PrimaryKeys;

            DbParameter[] parameters = new DbParameter[primaryKeys.Length];
            string delimitedTableName = TableName.Replace(".", DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter);
            string statement = "DELETE FROM " + DataBase.Instance.BeginDelimiter + delimitedTableName + DataBase.Instance.EndDelimiter + " WHERE ";
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(primaryKeys[i], DbType.AnsiString, primaryKeyValues[i]);
                statement += DataBase.Instance.BeginDelimiter + parameters[i].SourceColumn + DataBase.Instance.EndDelimiter + "=" + parameters[i].ParameterName + " AND ";
            }

            // Drops the last "AND ", leaving the space before it, so the statement ends with the
            // final key comparison.
            statement = statement.Substring(0, statement.Length - 4);

            return SetUtility.Instance.SetDataWithDbParameters(statement, CommandType.Text, parameters);
        }

        /// <summary>
        /// Uses the filter and ordering already held by the instance.
        /// </summary>
        public virtual void GenerateSelect()
        {
            GenerateSelect(Where, OrderBy);
        }

        /// <summary>
        /// Lists every schema field of the table, delimited, builds the base select from them and
        /// copies the same delimited names into GeneratedFieldNames and OriginalFieldNames.
        /// CompleteSelect then adds the filter and ordering.
        /// </summary>
        public virtual void GenerateSelect(string where, string orderBy)
        {
            string[] keyNames = SchemaUtility.Instance.Metadata[TableName].FieldNames;

            for (int i = 0; i < keyNames.Length; i++)
            {
                keyNames[i] = DataBase.Instance.BeginDelimiter + keyNames[i] + DataBase.Instance.EndDelimiter;
            }

            SqlSelectBase = "Select " + string.Join(", ", keyNames) + " from " + DataBase.Instance.BeginDelimiter + TableName + DataBase.Instance.EndDelimiter;
            GeneratedFieldNames = new List<string>(keyNames);
            OriginalFieldNames = new List<string>(keyNames);

            string tmpSelect = SqlSelectBase;
            // Removes the leading Select keyword so the field list can be put behind a different
            // prefix.
            tmpSelect = tmpSelect.Substring("Select".Length);

            // SQL Server accepts ORDER BY inside a derived table only with TOP, and
            // PostArrangeSelect later nests this select, ordering included, as a derived table.
            if (DataBase.Instance.ProviderName == "System.Data.SqlClient")
            {
                SqlSelectBase = "SELECT TOP 100 PERCENT " + tmpSelect;
            }

            CompleteSelect(where, orderBy);
        }

        /// <summary>
        /// Runs SqlSelect with the joined parameters and rebuilds the parameter objects whether or
        /// not the call succeeds, so the next command gets objects not attached to this one.
        /// SqlClient, for one, rejects a parameter already held by another command. On failure the
        /// caught exception is replaced by DataBase.Instance.DbError.
        /// </summary>
        public DbDataReader GetDataReader()
        {
            DbDataReader dataReader;
            try
            {
                DbParameter[] parameters = JoinParameters();
                dataReader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(SqlSelect, CommandType.Text, parameters);
                RecreateParameters();
            }
            catch (Exception)
            {
                RecreateParameters();
                throw DataBase.Instance.DbError;
            }
            return dataReader;
        }

        /// <summary>
        /// Reads the ordering SetDefaultOrderBy stored in session under the same key; the cast
        /// throws when something other than a string is stored there.
        /// </summary>
        public string GetDefaultOrderBy(string key)
        {
            return (string)PageValueUtility.Instance.SessionValue[key];
        }

        /// <summary>
        /// Reads from the first table of the page-value data set and throws when the "Value" page
        /// entry or the data set is missing. A row number past the end is clamped to the last row.
        /// In descending order rows are counted from the end: with 10 rows, 12 becomes 9 and then
        /// row 0, and 2 reads row 7. An empty table clamps to -1 and the row lookup throws.
        /// </summary>
        public object GetFieldValue(int rowNumber, string fieldName)
        {
            if (!PageValueType.Instance.PageValue.ContainsKey("Value") || PageValueUtility.Instance.PageValueDataSet == null)
            {
                throw new DataAccessLibraryException(StringResource.Instance.GetString("PAGE VALUE IS NULL!!"));
            }
            DataTable dataTable = PageValueUtility.Instance.PageValueDataSet.Tables[0];
            if (rowNumber >= dataTable.Rows.Count)
            {
                rowNumber = dataTable.Rows.Count - 1;
            }

            if (SortDirection == SortDirection.Descending)
            {
                return dataTable.Rows[dataTable.Rows.Count - 1 - rowNumber][fieldName];
            }
            return dataTable.Rows[rowNumber][fieldName];
        }


        /// <summary>
        /// Reads the given table directly, with no clamping and no reversal for descending order.
        /// </summary>
        public object GetFieldValue(DataTable pageTable, int rowNumber, string fieldName)
        {
            if (pageTable == null)
            {
                throw new DataAccessLibraryException(StringResource.Instance.GetString("PAGE VALUE IS NULL!!"));
            }

            return pageTable.Rows[rowNumber][fieldName];
        }

        /// <summary>
        /// Rebuilds both parameter arrays first, then hands Parameters followed by WhereParameters
        /// to TableUtil to be combined for one command.
        /// </summary>
        public DbParameter[] JoinParameters()
        {
            RecreateParameters();
            return _tableUtil.JoinParameters(Parameters, WhereParameters);
        }

        /// <summary>
        /// Keeps only the field names that exist as columns in the page, stores them in page
        /// values, and takes MinValues from the first row and MaxValues from the last. With no rows
        /// both arrays keep the bounds they had.
        /// </summary>
        public void LoadMinMaxValues(DataTable dataTable)
        {
            List<string> presentFieldNames = new List<string>();
            foreach (string fieldName in FieldNames)
            {
                if (dataTable.Columns.Contains(fieldName))
                {
                    presentFieldNames.Add(fieldName);
                }
            }

            // FieldNames is replaced and saved in page values even when the page has no rows, so a
            // later move uses only columns the page actually has.
            FieldNames = presentFieldNames.ToArray();
            PageValueType.Instance.PageValue["FieldNames" + TableName] = FieldNames;
            int length = FieldNames != null ? FieldNames.Length : 0;
            if (dataTable.Rows.Count == 0)
            {
                return;
            }
            MinValues = new object[length];
            MaxValues = new object[length];

            for (int i = 0; i < length; i++)
            {
                if (dataTable.Rows.Count > 0)
                {
                    // The field name is mapped through ArrangeKeyName to the column name used in
                    // the loaded table.
                    string key = _tableUtil.ArrangeKeyName(FieldNames[i]);
                    MinValues[i] = dataTable.Rows[0][key];
                    MaxValues[i] = dataTable.Rows[dataTable.Rows.Count - 1][key];

                    // The page-value keys combine the index and the table name, for example
                    // MinValue0 followed by the table name for the first key field.
                    PageValueType.Instance.PageValue["MinValue" + i + TableName] = MinValues[i];
                    PageValueType.Instance.PageValue["MaxValue" + i + TableName] = MaxValues[i];
                }
            }
        }

        /// <summary>
        /// When DataCommonArea holds every key field, the current record becomes the bound:
        /// MaxValues in ascending order, MinValues in descending order, the other array reset to
        /// nulls. MoveNextIncludeCurrent then builds the page that starts at that record; the
        /// page-value data set is cleared first only on request.
        /// </summary>
        public void MoveCurrent(bool haveToResetPageValue, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            bool allFieldsKnown = true;
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (string fieldName in FieldNames)
            {
                if (!DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(fieldName))
                {
                    allFieldsKnown = false;
                    break;
                }
            }
            if (allFieldsKnown)
            {
                MinValues = new object[FieldNames.Length];
                MaxValues = new object[FieldNames.Length];
                for (int i = 0; i < FieldNames.Length; i++)
                {
                    if (SortDirection == SortDirection.Descending)
                    {
                        if (DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(FieldNames[i]))
                        {
                            MinValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                        }
                    }
                    else
                    {
                        if (DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(FieldNames[i]))
                        {
                            MaxValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                        }
                    }
                }

                if (haveToResetPageValue)
                {
                    PageValueUtility.Instance.PageValueDataSet = null;
                }

                MoveNextIncludeCurrent(decodes, primaryKeys);

                return;
            }

            // With a key field unknown there is no record to start from, so the first page in key
            // order is built, whatever SortDirection is.
            PrepareDoMove(false, OrderBy);
            string selectTmp;
            DbParameter[] parametersTmp;
            DoMoveFirst(out selectTmp, out parametersTmp, Where, SqlSelectBase,
                TableName, GeneratedFieldNames, FieldNames,
                MinValues, MaxValues, RowsPerPage, primaryKeys, decodes);
            Select = selectTmp;
            Parameters = parametersTmp;
        }

        /// <summary>
        /// The SQL and parameters are cached in session under the type name, table and Where; a cached
        /// entry is reused with its parameter values refreshed from DataCommonArea. A change that
        /// alters the SQL for the same table and Where will not be seen until those session entries are
        /// cleared.
        /// </summary>
        public string MoveCurrentCore(out DbParameter[] parameters, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // meccanismo che evita l'esecuzione del codice se già eseguito
            if (PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveCurrentCore" + TableName + Where] != null)
            {
                parameters = ParameterUtility.Instance.RefreshParameters(
                    (DbParameter[])PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveCurrentCoreParameters" + TableName + Where]);
                ReturnRefreshedParameters(parameters);

                return (string)PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveCurrentCore" + TableName + Where];
            }

            string baseSelect;
            string extraWhere;

            ArrangeSelect(Where, out baseSelect, out extraWhere, SqlSelectBase, TableName, primaryKeys);
            // The paging query reads from a derived table aliased BASE_SQL_TABLE, so columns that
            // named the real table are moved to the alias.
            extraWhere = extraWhere.Replace(TableName + ".", "BASE_SQL_TABLE.");

            // The placeholder table name in the generated text is replaced by PostArrangeSelect
            // with the ordered base select; any occurrences left after that become the alias.
            string tmpSelect = _tableUtil.GetCommandTextAndParameters(out parameters, MoveTo.Current, _tableUtil.MakeFieldListNoNull(GeneratedFieldNames),
                FieldNames, decodes, MinValues, MaxValues, RowsPerPage, "§§§_TABLE_§§§", extraWhere);
            // Parameter values are overwritten with the current record's values from
            // DataCommonArea where the source column is present there.
            ReturnRefreshedParameters(parameters);

            // devo re-ordinare la riga del valore
            tmpSelect = PostArrangeSelect(tmpSelect, baseSelect, false, primaryKeys);

            tmpSelect = tmpSelect.Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE");
            // carico la variabile di sessione con la stringa creata
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveCurrentCore" + TableName + Where] = tmpSelect;
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveCurrentCoreParameters" + TableName + Where] = parameters;

            return tmpSelect;
        }

        /// <summary>
        /// Repositions on the current record after a deletion; if building that statement throws
        /// for any reason, it falls back to the first page in key order, raising the event with the
        /// flag false.
        /// </summary>
        public void MoveCurrentDelete(bool haveToResetPageValue, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            try
            {
                PrepareDoMove(true, OrderBy);
                DoMoveCurrent(haveToResetPageValue, primaryKeys, decodes);
            }
            catch (Exception)
            {
                PrepareDoMove(false, OrderBy);
                string sel;
                DbParameter[] pars;
                DoMoveFirst(out sel, out pars, Where, SqlSelectBase,
                    TableName, GeneratedFieldNames, FieldNames, MinValues,
                    MaxValues, RowsPerPage, primaryKeys, decodes);
                Select = sel;
                Parameters = pars;
            }
        }

        /// <summary>
        /// Returns the statement through out parameters instead of setting Select. In descending
        /// order the first page shown is the last page in key order, so DoMoveLast builds it.
        /// </summary>
        public void MoveFirst(string orderBy, SortDirection sortDirection,
            out string selectStatement, out DbParameter[] parameters, string where, string sqlSelectBase,
            string tableName, List<string> generatedFieldNames, string[] keyNames,
            object[] minValues, object[] maxValues, int numberOfRows, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PrepareDoMove(true, orderBy);
            if (sortDirection == SortDirection.Ascending)
            {
                DoMoveFirst(out selectStatement, out parameters, where, sqlSelectBase,
                    tableName, generatedFieldNames, keyNames,
                    minValues, maxValues, numberOfRows, primaryKeys, decodes);
            }
            else
            {
                DoMoveLast(out selectStatement, out parameters, where, sqlSelectBase,
                    tableName, generatedFieldNames, keyNames,
                    minValues, maxValues, numberOfRows, primaryKeys, decodes);
            }
        }


        /// <summary>
        /// Mirrors MoveFirst but stores the result in Select and Parameters; in descending order
        /// the last page shown is the first in key order.
        /// </summary>
        public void MoveLast(string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PrepareDoMove(true, OrderBy);
            string selLoc;
            DbParameter[] pars;
            if (SortDirection == SortDirection.Ascending)
            {
                DoMoveLast(out selLoc, out pars, Where, SqlSelectBase,
                    TableName, GeneratedFieldNames, FieldNames, MinValues, MaxValues,
                    RowsPerPage, primaryKeys, decodes);
            }
            else
            {
                DoMoveFirst(out selLoc, out pars, Where, SqlSelectBase,
                    TableName, GeneratedFieldNames, FieldNames, MinValues, MaxValues,
                    RowsPerPage, primaryKeys, decodes);
            }
            Select = selLoc;
            Parameters = pars;
        }

        /// <summary>
        /// In descending order the next page shown is the previous page in key order, so the
        /// direction is swapped; the current record is never included.
        /// </summary>
        public void MoveNext(string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PrepareDoMove(true, OrderBy);
            if (SortDirection == SortDirection.Ascending)
            {
                DoMoveNext(false, primaryKeys, decodes);
            }
            else
            {
                DoMovePrevious(false, primaryKeys, decodes);
            }
        }

        /// <summary>
        /// Takes decodes before primaryKeys, unlike the other move methods, and raises no
        /// MoveCurrentPrepared event. DontShowLines is added or overwritten as true in page values.
        /// In ascending order MinValues may be replaced by the current record through SetMinValues
        /// before the next page is built; in descending order MaxValues is handled through
        /// SetMaxValues.
        /// </summary>
        public void MoveNextIncludeCurrent(Dictionary<string, AssociatedField> decodes, string[] primaryKeys)
        {
            if (!PageValueType.Instance.PageValue.ContainsKey("DontShowLines"))
            {
                PageValueType.Instance.PageValue.Add("DontShowLines", true);
            }
            else
            {
                PageValueType.Instance.PageValue["DontShowLines"] = true;
            }
            if (SortDirection == SortDirection.Ascending)
            {
                SetMinValues();

                DoMoveNext(true, primaryKeys, decodes);
            }
            else
            {
                SetMaxValues();
                DoMovePrevious(true, primaryKeys, decodes);
            }
        }

        public void MovePrevious(string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PrepareDoMove(true, OrderBy);
            if (SortDirection == SortDirection.Ascending)
            {
                DoMovePrevious(false, primaryKeys, decodes);
            }
            else
            {
                DoMoveNext(false, primaryKeys, decodes);
            }
        }

        /// <summary>
        /// Same as MoveNextIncludeCurrent, but ascending order moves backward in key order and
        /// descending order moves forward.
        /// </summary>
        public void MovePreviousIncludeCurrent(string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            if (!PageValueType.Instance.PageValue.ContainsKey("DontShowLines"))
            {
                PageValueType.Instance.PageValue.Add("DontShowLines", true);
            }
            else
            {
                PageValueType.Instance.PageValue["DontShowLines"] = true;
            }
            if (SortDirection == SortDirection.Ascending)
            {
                SetMinValues();

                DoMovePrevious(true, primaryKeys, decodes);
            }
            else
            {
                SetMaxValues();
                DoMoveNext(true, primaryKeys, decodes);
            }
        }

        /// <summary>
        /// Takes the text after the last "ORDER BY ", or the whole string when there is none,
        /// because pos -9 plus 9 gives 0; orderBy must not be null. With [ and ] as delimiters,
        /// "... ORDER BY [NAME]" yields NAME. The leading delimiter is removed from the extracted
        /// text, the trailing one only when the full orderBy ends with it.
        /// </summary>
        public void PrepareDoMove(bool hasToSetKeys, string orderBy)
        {
            int pos = orderBy.LastIndexOf("ORDER BY ", StringComparison.Ordinal);
            if (pos < 0)
            {
                pos = -9;
            }

            string tmpOrderBy = orderBy.Substring(pos + 9);

            if (DataBase.Instance.BeginDelimiter != "" && tmpOrderBy.StartsWith(DataBase.Instance.BeginDelimiter))
            {
                tmpOrderBy = tmpOrderBy.Substring(DataBase.Instance.BeginDelimiter.Length);
            }

            if (DataBase.Instance.EndDelimiter != "" && orderBy.EndsWith(DataBase.Instance.EndDelimiter))
            {
                tmpOrderBy = tmpOrderBy.Substring(0, tmpOrderBy.Length - DataBase.Instance.EndDelimiter.Length);
            }

            MoveCurrentPrepared?.Invoke(typeof(PagingHelper), new MoveCurrentPreparedEventArgs(hasToSetKeys, tmpOrderBy));
        }

        /// <summary>
        /// For a descending order, " DESC " is appended to each comma-separated part of the ORDER
        /// BY clause. If the text has no " ORDER BY " and no "SELECT ", the whole text is taken as
        /// the ordering list. CompleteOrderBy then adds missing primary keys with no DESC. For
        /// example "... ORDER BY A, B" becomes "... ORDER BY A DESC , B DESC ", followed by ", ID"
        /// if ID is a key and not yet listed.
        /// </summary>
        public string PutOrderBy(string selectToArrange, bool isDescendantOrderBy, string[] primaryKeys)
        {
            string tmpSelect = selectToArrange;
            if (isDescendantOrderBy)
            {
                string orderBy = "";
                if (tmpSelect.Contains(" ORDER BY "))
                {
                    orderBy = tmpSelect.Substring(tmpSelect.LastIndexOf(" ORDER BY ", StringComparison.Ordinal));
                }
                else if (!tmpSelect.Contains("SELECT "))
                {
                    orderBy = tmpSelect;
                }

                string[] orders = orderBy.Split(',');

                for (int i = 0; i < orders.Length; i++)
                {
                    orders[i] += " DESC ";
                }

                orderBy = string.Join(",", orders);

                tmpSelect = tmpSelect.Contains(" ORDER BY ") ? tmpSelect.Substring(0, tmpSelect.LastIndexOf(" ORDER BY ", StringComparison.Ordinal)) : "";

                tmpSelect += orderBy;
            }

            return CompleteOrderBy(primaryKeys, tmpSelect);
        }

        /// <summary>
        /// Replaces both arrays with new AnsiString parameters that keep each SourceColumn, Value
        /// and ParameterName, so arrays used by an earlier command are not passed to the next one.
        /// </summary>
        public void RecreateParameters()
        {
            if (Parameters != null)
            {
                DbParameter[] tmp = Parameters;

                Parameters = new DbParameter[tmp.Length];
                for (int i = 0; i < tmp.Length; i++)
                {
                    Parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(tmp[i].SourceColumn, DbType.AnsiString, tmp[i].Value);
                    Parameters[i].ParameterName = tmp[i].ParameterName;
                }
            }
            if (WhereParameters != null)
            {

                DbParameter[] tmpWhere = WhereParameters;

                WhereParameters = new DbParameter[tmpWhere.Length];
                for (int i = 0; i < tmpWhere.Length; i++)
                {
                    WhereParameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(tmpWhere[i].SourceColumn, DbType.AnsiString, tmpWhere[i].Value);
                    WhereParameters[i].ParameterName = tmpWhere[i].ParameterName;
                }
            }

        }

        /// <summary>
        /// Stores the ordering in session under the caller's key, where GetDefaultOrderBy reads it
        /// back.
        /// </summary>
        public void SetDefaultOrderBy(string value, string key)
        {
            PageValueUtility.Instance.SessionValue[key] = value;
        }

        #endregion

        #region protected methods

        protected void CompleteSelect(string where, string orderBy)
        {
            // alla fine del SELECT devo aggiungere il where; a bare filter gets its keyword.
            if (!string.IsNullOrEmpty(where))
            {
                SqlSelectBase += where.TrimStart().StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase) ? where : " WHERE " + where;
            }

            // The session filter is added after the caller's filter, joined with AND when the
            // select already contains " WHERE " and with WHERE otherwise. For a filter "A=1", a
            // session filter "B=2" and ordering "NAME", the result ends with " WHERE A=1 AND B=2
            // ORDER BY NAME". An empty session filter adds nothing.
            string sessionWhere = CoreLibrary.Conversion.DbConvert.Instance.ToString(PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "WHERE"]);
            if (sessionWhere != null)
            {
                if (sessionWhere != "")
                {
                    if (SqlSelectBase.Contains(" WHERE "))
                    {
                        sessionWhere = " AND " + sessionWhere;
                    }
                    else
                    {
                        sessionWhere = " WHERE " + sessionWhere;
                    }
                }
                SqlSelectBase += sessionWhere;
            }

            // An ORDER BY already in the select is kept; otherwise orderBy is appended, with the
            // keyword added when the text lacks it.
            if (!SqlSelectBase.Contains(" ORDER BY "))
            {
                SqlSelectBase += orderBy != null && orderBy.Contains("ORDER BY ") ? orderBy : " ORDER BY " + orderBy;
            }
        }

        #endregion
    }
}
