/*
 * Prepares the filter and ordering state used by the paging methods, checks and applies a new page
 * size by rebuilding the first page, and fills next-page parameters from the current bounds.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Base.Exceptions;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Utility.Base;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.Database.Visualization;

namespace DataAccessLibrary.Database.DataTableViewEdit
{
    public partial class PagingHelper
    {
        #region protected methods

        /// <summary>
        /// Without an ordering, the primary keys are used: keys ID and CODE set OrderBy to "ID,
        /// CODE" and return " ORDER BY ID, CODE"; otherwise missing keys are appended to the
        /// returned text while OrderBy keeps the caller's text. The filter is a format string with
        /// {0} for the cleaned table name and {1} onward for the keys, so "{0}.{1} &gt; 0" becomes
        /// "T.ID &gt; 0", and literal braces must be doubled. The current and original filters are
        /// set to the same values.
        /// </summary>
        protected string DoWorkWithDoAllowRedefine(string orderBy, ref string where, DbParameter[] whereParameters, string[] primaryKeys)
        {
            OrderBy = orderBy;
            //Nel caso in cui non sia stato specificato nessun campo di ordinamento imposto che sia per chiave primaria (tipico del programma)
            if (string.IsNullOrEmpty(orderBy))
            {
                OrderBy = string.Join(", ", primaryKeys);
                orderBy = " ORDER BY " + OrderBy;
            }
            else
            {
                orderBy = CompleteOrderBy(primaryKeys, orderBy);
            }

            //Sostituisco i segnaposto del where con il nome della tabella e le chiavi primarie
            if (where != null)
            {
                List<object> fieldNames = new List<object> { NameCleaner.Instance.CleanTableName(TableName) };
                if (primaryKeys != null && primaryKeys.Length > 0)
                {
                    fieldNames.AddRange(primaryKeys);
                }
                where = string.Format(where, fieldNames.ToArray());
            }

            Where = where;
            WhereParameters = whereParameters;
            OriginalWhere = where;
            OriginalWhereParameters = whereParameters;

            return orderBy;
        }

        /// <summary>
        /// The value is stored before the check, so a zero or negative size stays stored after the
        /// exception; a valid size rebuilds Select and Parameters for the first page.
        /// </summary>
        protected void SetRowsPerPage(int value, string[] primaryKeys, Dictionary<string, AssociatedField> associatedFields)
        {
            RowsPerPageField = value;
            if (value <= 0)
            {
                throw new DataAccessLibraryException(StringResource.Instance.GetString("Il numero di righe per pagina deve essere positivo"));
            }
            string sel;
            DbParameter[] pars;
            MoveFirst(OrderBy, SortDirection, out sel, out pars, Where, SqlSelectBase, TableName, GeneratedFieldNames, FieldNames,
                MinValues, MaxValues, RowsPerPage, primaryKeys, associatedFields);
            Select = sel;
            Parameters = pars;
        }

        #endregion

        internal static PagingHelper Create()
        {
            return new PagingHelper();
        }

        /// <summary>
        /// Moving forward in ascending order continues from MaxValues, in descending order from
        /// MinValues; the current record is not included.
        /// </summary>
        internal void ValorizeParametersNext(DbParameter[] dbParameters)
        {
            object[] parameterValues = SortDirection == SortDirection.Ascending ? MaxValues : MinValues;

            ValorizeParameters(dbParameters, parameterValues, false);
        }
    }
}
