/*
 * Holds the private SQL-building steps behind the paging moves. Each Core method splits the base
 * select with ArrangeSelect and gets paging text over a placeholder table from TableUtil.
 * PostArrangeSelect then wraps the ordered base select as a derived table named BASE_SQL_TABLE.
 * The finished SQL and its parameters are cached in session under the type name, the method name
 * and the filter text, with the include-current flag added for next and previous. On a cache hit
 * the stored SQL is reused, and for next and previous the parameter values are refreshed from
 * MaxValues, MinValues or DataCommonArea. The Do wrappers clear the page-value data set and store
 * the results in Select and Parameters.
 */
using System.Data.Common;
using System.Collections.Generic;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Database.Providers;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.Database.Visualization;

namespace DataAccessLibrary.Database.DataTableViewEdit
{
    public partial class PagingHelper
    {
        #region private methods

        /// <summary>
        /// Splits the base select at its last " ORDER BY " and works out which conditions of the
        /// filter are not already in the base select. For a base ending " WHERE A=1 ORDER BY ID"
        /// and a filter "A=1 AND B=2", removing "A=1" leaves " AND B=2", and stripping the leading
        /// AND gives "B=2".
        /// </summary>
        private void ArrangeSelect(string where, out string baseSelect, out string extraWhere, string sqlSelectBase, string tableName, string[] primaryKeys)
        {
            string orderBy = "";
            if (sqlSelectBase.Contains(" ORDER BY "))
            {
                baseSelect = sqlSelectBase.Substring(0, sqlSelectBase.LastIndexOf(" ORDER BY ", System.StringComparison.Ordinal));
                orderBy = sqlSelectBase.Substring(sqlSelectBase.LastIndexOf(" ORDER BY ", System.StringComparison.Ordinal));
            }
            else
            {
                baseSelect = sqlSelectBase;
            }


            extraWhere = "";

            // The text after the last " WHERE " is the filter already built into the base select.
            if (baseSelect.LastIndexOf(" WHERE ", System.StringComparison.Ordinal) >= 0)
            {
                extraWhere = baseSelect.Substring(baseSelect.LastIndexOf(" WHERE ", System.StringComparison.Ordinal) + " WHERE ".Length);
            }

            // When the base has no WHERE, the whole filter is extra.
            extraWhere = extraWhere != "" ? where.Replace(extraWhere, "") : where;

            if (extraWhere.Length > 5 && extraWhere.Substring(0, 5) == " AND ")
            {
                //toglie and
                extraWhere = extraWhere.Substring(5);
            }
            // A filter given with its WHERE keyword leaves the bare keyword once its text is
            // taken out.
            if (extraWhere.Trim() == "WHERE")
            {
                extraWhere = "";
            }

            // Columns qualified with the real table name get the placeholder qualifier, which
            // callers later rewrite to the derived-table alias.
            extraWhere = extraWhere.Replace(tableName + ".", "§§§_TABLE_§§§.");


            // The ordering, completed with any missing primary keys, is put back so the base
            // select has a fixed row order before it is wrapped.
            baseSelect += CompleteOrderBy(primaryKeys, orderBy);
        }

        /// <summary>
        /// Unlike the other Do wrappers, this one clears the page-value data set only when asked.
        /// </summary>
        private void DoMoveCurrent(bool haveToResetPageValue, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            if (haveToResetPageValue)
            {
                PageValueUtility.Instance.PageValueDataSet = null;
            }

            DbParameter[] parametersTmp;
            Select = MoveCurrentCore(out parametersTmp, primaryKeys, decodes);
            Parameters = parametersTmp;
        }

        private void DoMoveFirst(out string select, out DbParameter[] parameters, string where, string sqlSelectBase, string tableName, List<string> generatedFieldNames,
            string[] keyNames, object[] minValues, object[] maxValues, int numberOfRows, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // Clearing the page values stops GetFieldValue from reading the rows of the previous
            // page.
            PageValueUtility.Instance.PageValueDataSet = null;

            select = MoveFirstCore(out parameters, where, sqlSelectBase, tableName, generatedFieldNames,
                keyNames, minValues, maxValues, numberOfRows, primaryKeys, decodes);
        }

        private void DoMoveLast(out string select, out DbParameter[] parameters, string where, string sqlSelectBase, string tableName, List<string> generatedFieldNames,
            string[] keyNames, object[] minValues, object[] maxValues, int numberOfRows, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PageValueUtility.Instance.PageValueDataSet = null;
            select = MoveLastCore(out parameters, where, sqlSelectBase, tableName, generatedFieldNames,
                keyNames, minValues, maxValues, numberOfRows, primaryKeys, decodes);
        }

        private void DoMoveNext(bool includeCurrent, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PageValueUtility.Instance.PageValueDataSet = null;

            DbParameter[] parametersTmp;
            Select = MoveNextCore(includeCurrent, out parametersTmp, primaryKeys, decodes);
            Parameters = parametersTmp;
        }

        private void DoMovePrevious(bool includeCurrent, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            PageValueUtility.Instance.PageValueDataSet = null;

            DbParameter[] parametersTmp;
            Select = MovePreviousCore(includeCurrent, out parametersTmp, primaryKeys, decodes);
            Parameters = parametersTmp;
        }

        /// <summary>
        /// The cache key holds only the type name, the method name and the filter text, so the
        /// cached statement and its refreshed parameters are returned without rebuilding.
        /// </summary>
        private string MoveFirstCore(out DbParameter[] parameters, string whereStatement, string sqlSelectBase, string tableName, List<string> generatedFieldNames,
            string[] keyNames, object[] minValues, object[] maxValues, int numberOfRows, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // meccanismo che evita l'esecuzione del codice se già eseguito
            if (PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveFirstCore" + whereStatement] != null)
            {
                parameters = ParameterUtility.Instance.RefreshParameters(
                    (DbParameter[])PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveFirstCoreParameters" + whereStatement]);
                return (string)PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveFirstCore" + whereStatement];
            }

            string baseSelect;
            string extraWhere;

            ArrangeSelect(whereStatement, out baseSelect, out extraWhere, sqlSelectBase, tableName, primaryKeys);

            // The paging text is requested over the placeholder table, with the ascending base
            // order applied afterwards by PostArrangeSelect.
            string tmpSelect = _tableUtil.GetCommandTextAndParameters(out parameters, MoveTo.First, _tableUtil.MakeFieldListNoNull(generatedFieldNames), keyNames, decodes,
                minValues, maxValues, numberOfRows, "§§§_TABLE_§§§", extraWhere);

            //devo ri-ordinare la riga del valore
            tmpSelect = PostArrangeSelect(tmpSelect, baseSelect, false, primaryKeys);

            // A registered provider with a custom value limits rows itself; otherwise the query is
            // wrapped in SELECT TOP n over the result, n being the rows per page.
            if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName) && DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomValue != null)
            {
                int maxNumber = numberOfRows;
                // The " ROWNUM <= n" condition is turned into an always-true test so only the
                // provider's own limit applies; without a provider, 20 rows per page gives "SELECT
                // TOP 20 * FROM (...) ROWSLIMITED ".
                tmpSelect = DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomValue.CustomMoveFirstCore(tmpSelect
                    .Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE")
                    .Replace(" ROWNUM <= " + DbConvert.Instance.ToString(maxNumber), "(1=1)"), maxNumber);
            }
            else
            {
                tmpSelect = "SELECT TOP " + numberOfRows +
                            " * FROM (" + tmpSelect.Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE").Replace(" ROWNUM <= " + numberOfRows, "(1=1)") + ") ROWSLIMITED ";
            }

            //carico la variabile di sessione con la stringa creata
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveFirstCore" + whereStatement] = tmpSelect;
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveFirstCoreParameters" + whereStatement] = parameters;
            return tmpSelect;
        }

        /// <summary>
        /// Builds the last page by ordering the base select descending; no TOP wrapper is added
        /// here, and a doubled WHERE left after the placeholder is replaced is merged into one.
        /// </summary>
        private string MoveLastCore(out DbParameter[] dbParameters, string where, string sqlSelectBase, string tableName, List<string> generatedFieldNames,
            string[] keyNames, object[] minValues, object[] maxValues, int numberOfRows, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // meccanismo che evita l'esecuzione del codice se già eseguito
            if (PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveLastCore" + where] != null)
            {
                dbParameters = ParameterUtility.Instance.RefreshParameters(
                    (DbParameter[])PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveLastCoreParameters" + where]);
                return (string)PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveLastCore" + where];
            }

            string baseSelect;
            string extraWhere;

            ArrangeSelect(where, out baseSelect, out extraWhere, sqlSelectBase, tableName, primaryKeys);

            string tmpSelect = _tableUtil.GetCommandTextAndParameters(out dbParameters, MoveTo.Last, _tableUtil.MakeFieldListNoNull(generatedFieldNames), keyNames, decodes,
                minValues, maxValues, numberOfRows, "§§§_TABLE_§§§", extraWhere);

            // devo ri-ordinare la riga del valore
            tmpSelect = PostArrangeSelect(tmpSelect, baseSelect, true, primaryKeys);

            tmpSelect = tmpSelect.Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE")
                .Replace(" WHERE (1=1) WHERE ", " WHERE ");

            // carico la variabile di sessione con la stringa creata
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveLastCore" + where] = tmpSelect;
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveLastCoreParameters" + where] = dbParameters;
            return tmpSelect;
        }

        /// <summary>
        /// The include-current flag is part of the cache key, so the plain and include-current
        /// variants keep separate statements and parameters.
        /// </summary>
        private string MoveNextCore(bool includeCurrent, out DbParameter[] dbParameters, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // meccanismo che evita l'esecuzione del codice se già eseguito
            if (PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveNextCore" + includeCurrent + Where] != null)
            {
                dbParameters = ParameterUtility.Instance.RefreshParameters(
                    (DbParameter[])PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveNextCoreParameters" + includeCurrent + Where]);
                // Cached next-page parameters take their values from MaxValues, then, when the
                // current record is included, from DataCommonArea where a field is there, so the
                // cached SQL continues from the current bounds.
                object[] parameterValues = MaxValues;
                ValorizeParameters(dbParameters, parameterValues, includeCurrent);
                return (string)PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveNextCore" + includeCurrent + Where];
            }

            string baseSelect;
            string extraWhere;

            ArrangeSelect(Where, out baseSelect, out extraWhere, SqlSelectBase, TableName, primaryKeys);

            string tmpSelect = _tableUtil.GetCommandTextAndParameters(out dbParameters, includeCurrent ? MoveTo.NextIncludeCurrent : MoveTo.Next, _tableUtil.MakeFieldListNoNull(GeneratedFieldNames),
                FieldNames, decodes, MinValues, MaxValues, RowsPerPage, "§§§_TABLE_§§§", extraWhere);
            // On a fresh build, only the include-current variant copies the current record's
            // values into the parameters; otherwise they keep the values built from MinValues and
            // MaxValues.
            if (includeCurrent)
            {
                ReturnRefreshedParameters(dbParameters);
            }

            // devo ri-ordinare la riga del valore
            tmpSelect = PostArrangeSelect(tmpSelect, baseSelect, false, primaryKeys);

            tmpSelect = tmpSelect.Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE");
            // carico la variabile di sessione con la stringa creata
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveNextCore" + includeCurrent + Where] = tmpSelect;
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MoveNextCoreParameters" + includeCurrent + Where] = dbParameters;
            return tmpSelect;
        }

        /// <summary>
        /// Mirrors MoveNextCore with the previous-page kinds of TableUtil's paging text and its own
        /// session keys.
        /// </summary>
        private string MovePreviousCore(bool includeCurrent, out DbParameter[] parameters, string[] primaryKeys, Dictionary<string, AssociatedField> decodes)
        {
            // meccanismo che evita l'esecuzione del codice se già eseguito
            if (PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MovePreviousCore" + includeCurrent + Where] != null)
            {
                parameters = ParameterUtility.Instance.RefreshParameters(
                    (DbParameter[])PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MovePreviousCoreParameters" + includeCurrent + Where]);
                // Previous-page parameters use MinValues as the bound, then are overridden from
                // DataCommonArea when the current record is included.
                object[] parameterValues = MinValues;
                ValorizeParameters(parameters, parameterValues, includeCurrent);
                return (string)PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MovePreviousCore" + includeCurrent + Where];
            }

            string baseSelect;
            string extraWhere;

            ArrangeSelect(Where, out baseSelect, out extraWhere, SqlSelectBase, TableName, primaryKeys);

            string tmpSelect = _tableUtil.GetCommandTextAndParameters(out parameters, includeCurrent ? MoveTo.PreviousIncludeCurrent : MoveTo.Previous, _tableUtil.MakeFieldListNoNull(GeneratedFieldNames), FieldNames, decodes,
                MinValues, MaxValues, RowsPerPage, "§§§_TABLE_§§§", extraWhere);
            if (includeCurrent)
            {
                ReturnRefreshedParameters(parameters);
            }

            //devo ri-ordinare la riga del valore
            tmpSelect = PostArrangeSelect(tmpSelect, baseSelect, false, primaryKeys);

            tmpSelect = tmpSelect.Replace("§§§_TABLE_§§§", "BASE_SQL_TABLE");
            // carico la variabile di sessione con la stringa creata
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MovePreviousCore" + includeCurrent + Where] = tmpSelect;
            PageValueUtility.Instance.SessionValue[typeof(PagingHelper).FullName + "MovePreviousCoreParameters" + includeCurrent + Where] = parameters;
            return tmpSelect;
        }

        private string PostArrangeSelect(string selectToArrange, string baseSelect, bool orderDesc, string[] primaryKeys)
        {
            // The base select gets its ordering, descending if asked and completed with the keys,
            // before being nested.
            string orderedBaseSelect = PutOrderBy(baseSelect, orderDesc, primaryKeys);

            if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName) && DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomValue != null)
            {
                selectToArrange = DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].CustomPostArrangeSelect(selectToArrange, orderedBaseSelect);
            }
            else
            {
                // Replaces the delimited placeholder table in the FROM clause with the ordered
                // base select as a derived table: with [ and ] as delimiters it becomes "FROM
                // (SELECT ... ORDER BY ID) AS BASE_SQL_TABLE". A registered provider does this
                // step itself.
                selectToArrange = selectToArrange.Replace("FROM " + DataBase.Instance.BeginDelimiter + "§§§_TABLE_§§§" + DataBase.Instance.EndDelimiter, "FROM (" + orderedBaseSelect + ") AS BASE_SQL_TABLE");
            }
            // Joins the always-true condition and a following WHERE into a single WHERE.
            selectToArrange = selectToArrange.Replace("WHERE (1=1) WHERE ", "WHERE ");
            return selectToArrange;
        }

        /// <summary>
        /// Changes the given parameter objects in place; parameters whose source column is not in
        /// DataCommonArea keep their values.
        /// </summary>
        private void ReturnRefreshedParameters(IEnumerable<DbParameter> parameters)
        {
            foreach (DbParameter parameter in parameters)
            {
                if (DataCommonAreaUtility.Instance.DataCommonArea.ContainsKey(parameter.SourceColumn))
                {
                    parameter.Value = DataCommonAreaUtility.Instance.DataCommonArea[parameter.SourceColumn];
                }
            }
        }

        /// <summary>
        /// Copies every key field of the current record from DataCommonArea into MaxValues when
        /// CompareKeys gives a positive result for the present bounds; zero or a negative result
        /// leaves them unchanged. The whole tuple is replaced, never a single field.
        /// </summary>
        private void SetMaxValues()
        {
            if (MaxValues != null)
            {
                if (CompareKeys(MaxValues) > 0)
                {
                    for (int i = 0; i < FieldNames.Length; i++)
                    {
                        MaxValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                    }
                }
            }
            else
            {
                MaxValues = new object[FieldNames.Length];
                for (int i = 0; i < FieldNames.Length; i++)
                {
                    MaxValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                }
            }
        }

        /// <summary>
        /// Mirror of SetMaxValues: MinValues is replaced with the current record when CompareKeys
        /// gives a negative result.
        /// </summary>
        private void SetMinValues()
        {
            if (MinValues != null)
            {
                if (CompareKeys(MinValues) < 0)
                {
                    for (int i = 0; i < FieldNames.Length; i++)
                    {
                        MinValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                    }
                }
            }
            else
            {
                MinValues = new object[FieldNames.Length];
                for (int i = 0; i < FieldNames.Length; i++)
                {
                    MinValues[i] = DataCommonAreaUtility.Instance.DataCommonArea[FieldNames[i]];
                }
            }
        }

        /// <summary>
        /// Each parameter whose source column matches a field name gets the value at that index;
        /// when the current record is included, values from DataCommonArea then take precedence.
        /// </summary>
        private void ValorizeParameters(DbParameter[] dbParameters, object[] parameterValues, bool includeCurrent)
        {
            foreach (DbParameter parameter in dbParameters)
            {
                // Matching is exact, case-sensitive string equality, and parameterValues must be
                // at least as long as FieldNames. With FieldNames [ID, NAME] and values [7, "X"],
                // a parameter for NAME gets "X"; a parameter matching no field keeps its value.
                for (var i = 0; i < FieldNames.Length; i++)
                {
                    if (parameter.SourceColumn == FieldNames[i])
                    {
                        parameter.Value = parameterValues[i];
                    }
                }
            }

            if (includeCurrent)
            {
                ReturnRefreshedParameters(dbParameters);
            }
        }
        #endregion
    }
}
