/*
 * Builds the SQL text and parameters for paging through one table by its key columns: the caller
 * passes a direction, the key names and the key values at the lower and upper bounds, and gets
 * back a TOP-n SELECT whose WHERE clause compares the keys with @P0, @P1, ... placeholders.
 * GetCommandTextAndParametersInternal drives the work, calling the order-by, field-list and
 * recursive before/after/stand predicate builders, then pairs each placeholder with a DbParameter.
 * GetDataReaderInternal runs a command from TableUtil.GetCommand, GetRowCountInternal counts rows
 * of a table or query text, and JoinParametersInternal concatenates parameter arrays. Quoting
 * delimiters, provider name and custom TOP syntax all come from the shared DataBase.Instance, so
 * its settings must be in place before any call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using CoreLibrary.Conversion;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Database.Visualization;
using DataAccessLibrary.Database.StatementBuilder;


namespace DataAccessLibrary.Internals.Database.StatementBuilder
{
    /// <summary>
    /// Holds no state of its own beyond a TableUtil helper; every builder reads the delimiters and
    /// provider from DataBase.Instance at call time, so a change there alters every string built
    /// afterwards.
    /// </summary>
    internal class TableUtilInternal
    {
        #region [ PROPERTIES ]

        /// <summary>
        /// Each instance creates its own TableUtil, used here for GetCommand, GetOriginalFieldName,
        /// MakeWhereStand and the deeper recursion levels of the before/after predicates.
        /// </summary>
        private TableUtil TableUtil { get; } = new TableUtil();

        #endregion

        #region [ METHODS ]

        #region ArrangeKeyName

        /// <summary>
        /// Keeps only the text before the first comma, so "Name,Descr" becomes "Name"; a key with
        /// no comma comes back unchanged.
        /// </summary>
        internal string ArrangeKeyNameInternal(string strKey)
        {
            if (strKey.Contains(","))
            {
                for (int i = 0; i < strKey.Length; i++)
                {
                    if (strKey[i] == ',')
                    {
                        strKey = strKey.Substring(0, i);
                        break;
                    }
                }
            }
            return strKey;
        }

        #endregion

        #region GetCommandTextAndParameters

        /// <summary>
        /// Returns the condition actually used (an empty one becomes "1=1") and hands back the
        /// finished SELECT through strSelect and the matching parameters through parameters.
        /// keyNames, minValues and maxValues are changed in place, so the caller's arrays see the
        /// trimmed key names and the marker values afterwards.
        /// </summary>
        internal string GetCommandTextAndParametersInternal(MoveTo move, string impaginatedFieldList, string[] keyNames, Dictionary<string, AssociatedField> decodes, object[] minValues, object[] maxValues, int numberOfRows, string tableName, string condition, out DbParameter[] parameters, out string strSelect)
        {
            object[] values;
            string fieldList, orderby;
            string whereContents = string.Empty;


            // Trims every key to its first comma-separated part before it is quoted or used as a
            // placeholder source column.
            for (int i = 0; keyNames != null && i < keyNames.Length; i++)
            {
                keyNames[i] = ArrangeKeyNameInternal(keyNames[i]);
            }

            string hintClause = string.Empty;

            // A null or empty bound is swapped for a fixed marker string, so every slot still
            // yields a parameter value later instead of being dropped.
            if (minValues != null)
            {
                for (int i = 0; i < minValues.Length; i++)
                {
                    if (minValues[i] == null || DbConvert.Instance.ToString(minValues[i]) == "")
                    {
                        minValues[i] = "§#§"; //Da altre parti è generato un messaggio di errore nel caso in cui il valore da passare è un valore "inconsueto" come §#§
                    }
                }
            }
            if (maxValues != null)
            {
                for (int i = 0; i < maxValues.Length; i++)
                {
                    if (maxValues[i] == null || DbConvert.Instance.ToString(maxValues[i]) == "")
                    {
                        maxValues[i] = "§#§"; //Da altre parti è generato un messaggio di errore nel caso in cui il valore da passare è un valore "inconsueto" come §#§
                    }
                }
            }

            // in questo caso non ci sono parametri (comando diretto)
            // Valori da impostare per la query: in caso di Last o All  non ci sono / non sono usati
            if (move == MoveTo.Last || move == MoveTo.All)
            {
                // Last and All need no key values: no bound goes into the WHERE text for them, and
                // the parameter block below leaves the array empty.
                values = null;
            }
            else if (move == MoveTo.Previous || move == MoveTo.PreviousIncludeCurrent || move == MoveTo.Current)
            {
                // Moves backwards and Current compare against the lower bound; every other move,
                // Next included, takes the upper bound below.
                values = minValues;
            }
            else
            {
                values = maxValues;
            }

            // Stays as an empty array when keyNames is null, because the parameter block below is
            // then skipped.
            parameters = new DbParameter[0];

            orderby = string.Empty;

            if (String.IsNullOrEmpty(condition))
            {
                // A neutral predicate lets the "WHERE ({1})" and "AND ({4})" templates stay valid
                // when no filter was given.
                condition = "1=1";
            }

            // Pezza provvisoria perchè Oracle non supporta comandi con il rownum
            if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName) && DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomValue != null)
            {
                // inserisco uno statement personalizzato
                strSelect = DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomValue.CustomTopSql(move == MoveTo.First, numberOfRows, ref hintClause);
            }
            else
            {
                // default SQL Server + Access
                strSelect = "SELECT TOP " + numberOfRows + " ";
            }

            // Costruisce la stringa di SELECT in base al valore del parametro Move; the first page
            // does not depend on the current bounds.
            if (minValues == null || move == MoveTo.All || move == MoveTo.First)
            {
                // The first page, All, and any call without a lower bound ignore the bounds: the
                // keys in ascending order sort the rows and only the condition filters them. {0}
                // is the key list from MakeFieldListInternal and {1} the condition.
                strSelect += impaginatedFieldList + " FROM " + DataBase.Instance.BeginDelimiter +
                    tableName + DataBase.Instance.EndDelimiter + " WHERE ({1})" + hintClause + " ORDER BY {0}";

                // Costruisce impaginated field list e order by
                fieldList = MakeFieldListInternal(keyNames);

                // When a custom provider filled hintClause, it sits between the WHERE and ORDER BY
                // of this statement.
                strSelect = string.Format(strSelect, fieldList, condition);
            }
            else
            {
                // Costruisce impaginated field list e order by
                orderby = MakeOrderByInternal(keyNames, OrderType.Descending);
                // Both orders are built once: the inner query of each paged statement picks rows
                // nearest the bound, and the outer query then decides the final order.
                string orderbyrev = MakeOrderByInternal(keyNames, OrderType.Ascending);

                if (move == MoveTo.Previous || move == MoveTo.PreviousIncludeCurrent)
                {
                    // Going backwards, the inner query takes the n rows just before the bound in
                    // descending key order, and the outer query puts them back in ascending order.
                    // Placeholders: {0} field list, {1} key predicate, {2} descending order, {3}
                    // ascending order, {4} condition.
                    strSelect = "SELECT " + impaginatedFieldList + " FROM (" +
                                strSelect + "{0} FROM " + DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter +
                                " WHERE ({1}) AND ({4}) ORDER BY {2}) T " +
                                hintClause + " ORDER BY {3}";

                    // For two keys this yields "[T].[k0] < @P0 OR ([T].[k0] = @P0 AND [T].[k1] <
                    // @P1)", shown here with square brackets as delimiters.
                    whereContents = MakeWhereBwInternal(tableName, keyNames, decodes, 0, values);
                    if (move == MoveTo.PreviousIncludeCurrent)
                    {
                        // The exact-match predicate on all keys is ORed in, so the row sitting on
                        // the bound itself is returned as well.
                        whereContents += " OR " + MakeWhereStandByKeyInternal(tableName, keyNames, decodes, values);
                    }

                    strSelect = string.Format(strSelect, impaginatedFieldList, whereContents, orderby, orderbyrev, condition);
                }
                else if (move == MoveTo.Last)
                {
                    // Last takes the top n rows in descending order under the condition alone and
                    // then flips them ascending; whereContents is built but does not appear in
                    // this template.
                    strSelect = "SELECT " + impaginatedFieldList + " FROM (" +
                                strSelect + "{0} FROM " + DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter +
                                " WHERE ({4}) ORDER BY {2}) T " +
                                hintClause + " ORDER BY {3}";

                    whereContents = MakeWhereBwInternal(tableName, keyNames, decodes, 0, values);

                    strSelect = string.Format(strSelect, impaginatedFieldList, whereContents, orderby, orderbyrev, condition);
                }
                else
                {
                    // Forward moves and Current sort ascending both inside and outside, so the
                    // first n rows after the bound come back in order. Here {2} is the ascending
                    // order and {3} the condition.
                    strSelect = "SELECT " + impaginatedFieldList + " FROM (" +
                                strSelect + " {0} FROM " + DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter +
                                " WHERE ({1}) AND ({3}) ORDER BY {2}) T " +
                                hintClause + " ORDER BY {2}";

                    // Costruisce where contents
                    if (move == MoveTo.Next || move == MoveTo.NextIncludeCurrent)
                    {
                        // Same shape as the backward predicate with ">", e.g. "[T].[k0] > @P0 OR
                        // ([T].[k0] = @P0 AND [T].[k1] > @P1)".
                        whereContents = MakeWhereFwInternal(tableName, keyNames, decodes, 0, values);
                        if (move == MoveTo.NextIncludeCurrent)
                        {
                            whereContents += " OR " + MakeWhereStandByKeyInternal(tableName, keyNames, decodes, values);
                        }
                    }
                    else
                    {
                        // Current and any remaining move use the stand predicate, whose last key
                        // compares with ">=" so the bound row itself is included.
                        whereContents = TableUtil.MakeWhereStand(tableName, keyNames, decodes, 0, values);
                    }

                    strSelect = string.Format(strSelect, impaginatedFieldList, whereContents, orderbyrev, condition);
                }
            }

            // Slot i of the parameter array matches key i and placeholder @Pi; a DBNull value
            // leaves its slot null, because the predicate builders write "is null" for it and need
            // no parameter.
            if (keyNames != null)
            {
                // Costruisce i parameters
                DbParameter[] dbParameters = new DbParameter[keyNames.Length];
                // A first page or All built no key predicate, so every slot stays null and is
                // dropped by the compaction below.
                if (!string.IsNullOrEmpty(whereContents))
                {
                    if (move == MoveTo.Last || move == MoveTo.All)
                    {
                        dbParameters = new DbParameter[0];
                    }
                    else
                    {
                        for (int i = 0; i <= keyNames.Length - 1; i++)
                        {
                            if (values != null && values[i] != DBNull.Value)
                            {
                                // Starts as an AnsiString parameter and is then retyped from the
                                // value's runtime type through DbTypeMapper, so a date or number
                                // bound is not sent as text.
                                DbParameter dbParameter = ParameterUtility.Instance.GetParameter<DbParameter>("P" + i, DbType.AnsiString, values[i]);

                                if (values[i] != null && values[i] != DBNull.Value)
                                {
                                    dbParameter.DbType = DbTypeMapper.Instance.ToDbType(values[i].GetType());
                                }
                                dbParameters[i] = dbParameter;
                                // SourceColumn keeps the trimmed key name, tying the parameter
                                // back to its column.
                                dbParameters[i].SourceColumn = keyNames[i];
                            }
                        }
                    }
                }

                if (dbParameters.Length > 0)
                {
                    int numNull = 0;
                    foreach (DbParameter dbparameter in dbParameters)
                    {
                        if (dbparameter == null)
                            numNull++;
                    }
                    // Null slots are squeezed out while order is kept. Example: [p0, null, p2] has
                    // numNull 1, so a length-2 array is made; at i = 0 p0 is copied, at i = 1 the
                    // while loop skips the null slot (numNull becomes 1) and copies p2, and the
                    // loop stops at i = 2 because 2 is not below 3 - 1.
                    if (numNull > 0)
                    {
                        //in this case, same dbparameters are empty because are different from Access,
                        //so i must delete those useless empty dbparameters
                        DbParameter[] nonNullParameters = new DbParameter[dbParameters.Length - numNull];
                        numNull = 0;
                        // The bound shrinks as numNull grows, so i never runs past the last
                        // non-null entry.
                        for (int i = 0; i < dbParameters.Length - numNull; i++)
                        {
                            while (i + numNull < dbParameters.Length && dbParameters[i + numNull] == null)
                            {
                                numNull++;
                            }
                            if (i < nonNullParameters.Length)
                                nonNullParameters[i] = dbParameters[i + numNull];
                        }
                        dbParameters = nonNullParameters;
                    }

                    //change Order from P[N] -> @P[N]
                    for (int i = 0; i < dbParameters.Length; i++)
                    {
                        // After compaction, each "@P" + index in the text is replaced by the name
                        // of the parameter now at that array position.
                        if (dbParameters[i] != null)
                            strSelect = strSelect.Replace("@P" + i, dbParameters[i].ParameterName);
                    }
                }

                parameters = dbParameters;
            }

            return condition;
        }

        #endregion

        #region GetDataReader

        /// <summary>
        /// Returns null when no command is built or execution fails; in the failure case the
        /// exception is stored in DataBase.Instance.DbError instead of being thrown.
        /// </summary>
        internal DbDataReader GetDataReaderInternal(MoveTo move, string impaginatedFieldList, string[] keyNames, Dictionary<string, AssociatedField> decodes, object[] minValues, object[] maxValues, int numberOfRows, string tableName, string condition)
        {
            // TableUtil.GetCommand builds the command from the same paging arguments that
            // GetCommandTextAndParametersInternal takes.
            DbCommand sqlCommand = TableUtil.GetCommand(move, impaginatedFieldList, keyNames, decodes, minValues, maxValues, numberOfRows, tableName, condition);
            try
            {
                // CloseDomand important to CloseConnection at the end of reading
                if (sqlCommand != null)
                {
                    string filteredCommand = sqlCommand.CommandText;
                    // Only the execution sees the text filtered by
                    // DataBase.Instance.FilterCommandInternal; the unfiltered text is kept aside
                    // so it can be put back.
                    sqlCommand.CommandText = DataBase.Instance.FilterCommandInternal(filteredCommand);

                    // CommandBehavior.CloseConnection makes closing the reader close the
                    // connection too, so the caller owns that connection through the reader.
                    DbDataReader reader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
                    //reset real command text for possible get of the command
                    sqlCommand.CommandText = filteredCommand;
                    // The text was put back just before this, so whoever inspects the command
                    // later sees the unfiltered statement.
                    return reader;
                }
            }
            catch (Exception error)
            {
                // On failure the command's connection is released, disposed or merely closed
                // according to DoDisposeClosingConnections, so a failed read does not keep it
                // open.
                DataBase.Instance.DbError = error;
                try
                {
                    if (sqlCommand != null)
                        if (DataBase.Instance.DoDisposeClosingConnections)
                            sqlCommand.Connection.Dispose();
                        else
                            sqlCommand.Connection.Close();
                }
                catch (Exception)
                {
                    // don't care error closing connection on exception
                    return null;
                }
                // Null here, together with DbError, is the only failure signal the caller gets.
                return null;
            }
            return null;
        }

        #endregion

        #region GetRowCount

        /// <summary>
        /// tableName may be a plain table name or a whole SELECT text; both ref arguments can come
        /// back changed, condition becoming "1=1" when empty and tableName having its aliases
        /// rewritten.
        /// </summary>
        internal int GetRowCountInternal(ref string tableName, ref string condition, DbParameter[] parameters)
        {
            if (String.IsNullOrEmpty(condition))
            {
                condition = "1=1";
            }
            // Whatever tableName holds is wrapped in the quoting delimiters and placed after FROM,
            // then filtered by "WHERE ({1})".
            string commandText = "SELECT COUNT(*) FROM " + DataBase.Instance.BeginDelimiter + "{0}" + DataBase.Instance.EndDelimiter;

            // Only the System.Data.SqlClient provider gets the CountTab alias after the FROM
            // target.
            if (DataBase.Instance.ProviderName == "System.Data.SqlClient")
                commandText += " CountTab ";

            int wherePosition = tableName.LastIndexOf(" WHERE ", StringComparison.Ordinal);
            int orderByPosition = tableName.LastIndexOf(" ORDER BY ", StringComparison.Ordinal);
            // The rewrite happens only when tableName is a query with both " WHERE " and " ORDER
            // BY " and no extra condition was passed. Example, with square brackets as delimiters:
            // "SELECT T.A AS X FROM T WHERE [X] > 1 ORDER BY X" gets its condition " [X] > 1"
            // rewritten to " A > 1", so the WHERE refers to the column instead of its output
            // alias.
            if (wherePosition >= 0 && orderByPosition >= 0 && condition == "1=1")
            { //Removing ORDER BY
                // Adding 6 to the WHERE position skips " WHERE" and keeps the following space, and
                // the text ends just before " ORDER BY", so ORDER BY is not part of the piece
                // being rewritten.
                var innerCondition = tableName.Substring(wherePosition + 6, orderByPosition - wherePosition - 6);
                //Removing Alias
                var table = tableName.Substring(tableName.LastIndexOf(" FROM ", StringComparison.Ordinal) + 6);
                // The table name is everything after the last " FROM " up to the first space, so a
                // trailing alias or clause is cut off.
                for (int i = 0; i < table.Length; i++)
                {
                    if (table[i] == ' ')
                    {
                        table = table.Substring(0, i);
                        break;
                    }
                }
                var conditionWithoutAliases = innerCondition;
                // Position 7 skips "SELECT "; the select list is then split on commas, so a comma
                // inside a field expression would split that field in two.
                var fields = tableName.Substring(7, tableName.LastIndexOf(" FROM ", StringComparison.Ordinal) - 7).Trim().Split(',');
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim();
                    var fieldInfos = new string[2];
                    // Each field is expected to read "expression AS alias"; the expression keeps
                    // everything before the last " AS ", and a leading "table." prefix is removed.
                    fieldInfos[0] = fields[i].Substring(0, fields[i].LastIndexOf(" AS ", StringComparison.Ordinal));
                    if (fieldInfos[0].StartsWith(table + ".", StringComparison.Ordinal))
                        fieldInfos[0] = fieldInfos[0].Substring(table.Length + 1);
                    fieldInfos[1] = fields[i].Substring(fields[i].LastIndexOf(" AS ", StringComparison.Ordinal) + 4);
                    // Only the delimited form of the alias is replaced, so a bare alias in the
                    // condition stays as it is.
                    if (conditionWithoutAliases.LastIndexOf(fieldInfos[1], StringComparison.Ordinal) >= 0)
                        conditionWithoutAliases = conditionWithoutAliases.Replace(DataBase.Instance.BeginDelimiter + fieldInfos[1] + DataBase.Instance.EndDelimiter, fieldInfos[0]);
                }
                // string.Replace swaps every occurrence of the original condition text in
                // tableName, not only the one after WHERE.
                tableName = tableName.Replace(innerCondition, conditionWithoutAliases);
            }

            // The scalar is read through ScalarUtility with the given parameters and converted
            // with DbConvert.ToInt32.
            return DbConvert.Instance.ToInt32(ScalarUtility.Instance.GetScalarWithDbParameters<object>(string.Format(commandText + " WHERE ({1})", tableName, condition),
                CommandType.Text, parameters));
        }

        #endregion

        #region JoinParameters

        /// <summary>
        /// When one side is null the other array itself is returned rather than a copy, and both
        /// null gives null.
        /// </summary>
        internal DbParameter[] JoinParametersInternal(DbParameter[] firstParameters, DbParameter[] secondParameters)
        {
            int numberOfParameters = 0;
            if (firstParameters != null)
            {
                numberOfParameters += firstParameters.Length;
            }
            else
            {
                return secondParameters;
            }

            if (secondParameters != null)
            {
                numberOfParameters += secondParameters.Length;
            }
            else
            {
                return firstParameters;
            }

            // Example: 2 first and 3 second parameters give a length-5 array, first ones at 0..1
            // and second ones at 2..4.
            DbParameter[] joinedParameters = new DbParameter[numberOfParameters];

            int index = 0;
            for (; index < firstParameters.Length; index++)
            {
                joinedParameters[index] = firstParameters[index];
            }
            for (int secondIndex = 0; secondIndex < secondParameters.Length; secondIndex++)
            {
                joinedParameters[index + secondIndex] = secondParameters[secondIndex];
            }

            return joinedParameters;
        }

        #endregion
        #region MakeFieldList

        /// <summary>
        /// Joins the keys with ", " for an ORDER BY list, e.g. ["A", "[B]"] gives "[A], [B]" with
        /// square-bracket delimiters. A name is left unwrapped when the delimiter is empty or when
        /// it already starts with the begin delimiter or ends with the end delimiter.
        /// </summary>
        internal string MakeFieldListInternal(string[] keyNames)
        {
            string elenco = string.Empty;
            for (int i = 0; i < keyNames.Length; i++)
            {
                if (i != keyNames.Length - 1)
                {
                    if (DataBase.Instance.BeginDelimiter != "" && !keyNames[i].StartsWith(DataBase.Instance.BeginDelimiter) && !keyNames[i].EndsWith(DataBase.Instance.EndDelimiter))
                        elenco += DataBase.Instance.BeginDelimiter + keyNames[i] + DataBase.Instance.EndDelimiter + ", ";
                    else
                        elenco += keyNames[i] + ", ";
                }
                else
                {
                    if (DataBase.Instance.BeginDelimiter != "" && !keyNames[i].StartsWith(DataBase.Instance.BeginDelimiter) && !keyNames[i].EndsWith(DataBase.Instance.EndDelimiter))
                        elenco += DataBase.Instance.BeginDelimiter + keyNames[i] + DataBase.Instance.EndDelimiter;
                    else
                        elenco += keyNames[i];
                }
            }

            return elenco;
        }

        #endregion

        #region MakeOrderBy

        /// <summary>
        /// Unlike MakeFieldListInternal, every key is wrapped whatever it already contains.
        /// Descending gives "[A] DESC, [B] DESC"; Ascending gives "[A], [B]". An empty key array
        /// returns an empty string.
        /// </summary>
        internal string MakeOrderByInternal(string[] keyNames, OrderType orderingType)
        {
            string orderBy = string.Empty;
            for (int i = 0; i < keyNames.Length; i++)
            {
                if (i != keyNames.Length - 1)
                {
                    orderBy += DataBase.Instance.BeginDelimiter + keyNames[i] + DataBase.Instance.EndDelimiter +
                        (orderingType == OrderType.Ascending ? "" : " DESC") + ", ";
                }
                else
                {
                    orderBy += DataBase.Instance.BeginDelimiter + keyNames[i] + DataBase.Instance.EndDelimiter +
                        (orderingType == OrderType.Ascending ? "" : " DESC");
                }
            }

            return orderBy;
        }

        #endregion

        #region MakeWhereBw

        /// <summary>
        /// Builds the "strictly before the bound" predicate in key order: at each level the leading
        /// keys must equal their parameters and the next key must be lower. Level 0 writes the
        /// first term and recurses into level 1; the result is "1=1" when nothing was produced.
        /// </summary>
        internal string MakeWhereBwInternal(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object[] values)
        {
            string whereContents = string.Empty;

            if (level == 0)
            {
                if (keyNames.Length > 1)
                {
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents = ""; //Can't add values is DBNull
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                         DataBase.Instance.EndDelimiter + " < @P0";

                    // Level 1 is built here; deeper levels come from TableUtil.MakeWhereBw, called
                    // at the end of each level's loop.
                    whereContents += " OR (" + MakeWhereBwInternal(tableName, keyNames, decodes, 1, values);
                }
                else
                {
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents = ""; //Can't add values is DBNull
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                         DataBase.Instance.EndDelimiter + " < @P0";
                }
            }
            else
            {
                // The keys before this level form an equality chain, each term followed by " AND
                // ", and the key at this level ends it with "<". With keys k0, k1 at level 1 that
                // gives "[T].[k0] = @P0 AND [T].[k1] < @P1".
                for (int i = 0; i <= level; i++)
                {
                    if (i < level)
                    {
                        // A DBNull value cannot be compared with "=", so that key is matched with
                        // "is null" and no parameter is used for it.
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " is null";
                        }
                        else
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " = @P" + i;
                        }

                        whereContents += " AND ";
                    }
                    else
                    {
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                            whereContents = ""; //Can't add values is DBNull
                        else
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " < @P" + i;

                        // The last level closes the parenthesis opened by the caller; any other
                        // level opens the next OR group.
                        if (level + 1 >= keyNames.Length)
                        {
                            whereContents += ")";
                        }
                        else
                        {
                            whereContents += ") OR (" + TableUtil.MakeWhereBw(tableName, keyNames, decodes, level + 1, values);
                        }
                    }
                }
            }

            if (whereContents != "")
                return whereContents;
            else
                return "1=1";
        }

        #endregion

        #region MakeWhereFw

        internal string MakeWhereFwInternal(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object[] values)
        {
            string whereContents = string.Empty;

            if (level == 0)
            {
                if (keyNames.Length > 1)
                {
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents = ""; //Can't add values is DBNull
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                         DataBase.Instance.EndDelimiter + " > @P0";

                    // Level 1 is built here; deeper levels come from TableUtil.MakeWhereFw, called
                    // at the end of each level's loop.
                    whereContents += " OR (" + MakeWhereFwInternal(tableName, keyNames, decodes, 1, values);
                }
                else
                {
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents = ""; //Can't add values is DBNull
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                         DataBase.Instance.EndDelimiter + " > @P0";
                }
            }
            else
            {
                for (int i = 0; i <= level; i++)
                {
                    if (i < level)
                    {
                        // A DBNull leading key is matched with "is null", so rows whose key is
                        // null still take part in the tie-break.
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " is null";
                        }
                        else
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " = @P" + i;
                        }

                        whereContents += " AND ";
                    }
                    else
                    {
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                            whereContents = ""; //Can't add values is DBNull
                        else
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " > @P" + i;

                        // One ")" per level closes the parentheses opened by the " OR (" at the
                        // level before.
                        if (level + 1 >= keyNames.Length)
                        {
                            whereContents += ")";
                        }
                        else
                        {
                            whereContents += ") OR (" + TableUtil.MakeWhereFw(tableName, keyNames, decodes, level + 1, values);
                        }
                    }
                }
            }
            if (whereContents != string.Empty)
                return whereContents;
            else
                return "1=1";
        }

        #endregion

        #region MakeWhere

        internal string MakeWhereInternal(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, CompareType comparisonType)
        {
            string whereContents = string.Empty;
            string comparisonOperator = string.Empty;

            switch (comparisonType)
            {
                case CompareType.Equal:
                    comparisonOperator = " = ";
                    break;
                case CompareType.NotEqual:
                    comparisonOperator = " != ";
                    break;
                case CompareType.Greater:
                    comparisonOperator = " > ";
                    break;
                case CompareType.Lower:
                    comparisonOperator = " < ";
                    break;
                case CompareType.GreaterEqual:
                    comparisonOperator = " >= ";
                    break;
                case CompareType.LowerEqual:
                    comparisonOperator = " <= ";
                    break;
                case CompareType.IsNull:
                    comparisonOperator = " IS NULL";
                    break;
                case CompareType.IsNotNull:
                    comparisonOperator = " IS NOT NULL";
                    break;
            }

            // Example: keys k0, k1 with GreaterEqual give "[T].[k0] >= @P0 AND [T].[k1] >= @P1".
            for (int i = 0; i < keyNames.Length; i++)
            {
                if (comparisonType != CompareType.IsNull && comparisonType != CompareType.IsNotNull)
                {
                    whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                        DataBase.Instance.EndDelimiter + comparisonOperator + "@P" + i;
                }
                else
                {
                    whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                        DataBase.Instance.EndDelimiter + comparisonOperator;
                }

                if (i != keyNames.Length - 1)
                {
                    whereContents += " AND ";
                }
            }
            if (whereContents != "")
                return whereContents;
            else
                return "1=1";
        }

        #endregion

        #region MakeWhereStandByKey
        internal string MakeWhereStandByKeyInternal(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, object[] values)
        {
            string query = " (";
            if (keyNames != null)
            {
                for (int i = 0; i < keyNames.Length; i++)
                {
                    // A null or DBNull value becomes " IS NULL " and takes no parameter, matching
                    // the empty parameter slot that DBNull leaves in
                    // GetCommandTextAndParametersInternal.
                    query += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter +
                        "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                         DataBase.Instance.EndDelimiter + (values[i] == null || values[i] == DBNull.Value ? " IS NULL " : "=@P" + i);

                    if (i != keyNames.Length - 1)
                    {
                        query += " AND ";
                    }
                    else
                    {
                        query += ") ";
                    }

                }
            }
            return query;
        }
        #endregion
        #region MakeWhereStand

        internal string MakeWhereStandInternal(string tableName, string[] keyNames, Dictionary<string, AssociatedField> decodes, int level, object [] values)
        {
            string whereContents = string.Empty;

            if (level == 0)
            {
                if (keyNames.Length > 1)
                {
                    // With several keys and a DBNull first value, the first term becomes "is not
                    // null", admitting every row with a non-null first key.
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                        DataBase.Instance.EndDelimiter + " is not null";
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                        DataBase.Instance.EndDelimiter + " > @P0";

                    // Level 1 is built here; deeper levels come from TableUtil.MakeWhereStand.
                    whereContents += " OR (" + MakeWhereStandInternal(tableName, keyNames, decodes, 1, values);
                }
                else
                {
                    if (values != null && values.Length >= 1 && values[0] == DBNull.Value)
                        whereContents = ""; //Can't add values is DBNull
                    else
                        whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[0], decodes) +
                        DataBase.Instance.EndDelimiter + " >= @P0";
                }
            }
            else
            {
                // The keys before this level must equal their parameters, or be null for DBNull
                // values, and the key at this level ends the chain.
                for (int i = 0; i <= level; i++)
                {
                    if (i < level)
                    {
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " is null";
                        }
                        else
                        {
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + " = @P" + i;
                        }

                        whereContents += " AND ";
                    }
                    else
                    {
                        // ">=" is used only when this level is the last key, since that is the
                        // term on which a row exactly at the bound matches.
                        if (values != null && values.Length > i && values[i] == DBNull.Value)
                            whereContents = ""; //Can't add values is DBNull
                        else
                            whereContents += DataBase.Instance.BeginDelimiter + tableName + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + TableUtil.GetOriginalFieldName(keyNames[i], decodes) +
                                DataBase.Instance.EndDelimiter + (level == keyNames.Length - 1 ? " >= @P" : " > @P") + i;

                        // Recursion stops once level + 1 reaches the key count, closing the group
                        // opened one level up.
                        if (level + 1 >= keyNames.Length)
                        {
                            whereContents += ")";
                        }
                        else
                        {
                            whereContents += ") OR (" + TableUtil.MakeWhereStand(tableName, keyNames, decodes, level + 1, values);
                        }
                    }
                }
            }

            // Falls back to "1=1" so the "WHERE ({1})" template stays valid when nothing was
            // produced.
            if (whereContents != "")
                return whereContents;
            else
                return "1=1";
        }

        #endregion

        #endregion
    }
}
