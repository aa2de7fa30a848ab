using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using DataAccessLibrary.Internals.Database.Utility;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    /// <summary>
    /// Public entry point for building SQL text and parameters; every member forwards unchanged to
    /// the shared CommandTextBuilderInternal instance, so behaviour lives there.
    /// </summary>
    public class CommandTextBuilder
    {
        #region Constructor

        /// <summary>
        /// Internal constructor keeps outside code on the shared Instance while the library can
        /// still create its own.
        /// </summary>
        internal CommandTextBuilder()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        public static CommandTextBuilder Instance { get; } = new CommandTextBuilder();

        #endregion

        #region GetColumnContainingName

        /// <summary>
        /// Returns whatever the internal builder produces for the table and name fragment; no
        /// checks are done here.
        /// </summary>
        public string GetColumnContainingName(string tableName, string partName)
        {
            return CommandTextBuilderInternal.Instance.GetColumnContainingNameInternal(tableName, partName);
        }

        #endregion

        #region GetInsertFields

        /// <summary>
        /// The field name array and the counter flag array are passed through as given, so callers
        /// should keep them aligned by index.
        /// </summary>
        public string GetInsertFields(Hashtable fieldValues, string[] fieldNames, bool[] isCounterField,
            Dictionary<string, bool> visualizations)
        {
            return
                CommandTextBuilderInternal.Instance.GetInsertFieldsInternal(fieldValues, fieldNames, isCounterField,
                    visualizations);
        }

        #endregion

        #region GetInsertValues

        /// <summary>
        ///  Get INSERT fields and values list used in SQL query
        /// </summary>
        /// <param name="fieldValues">List of the fields and values pairs</param>
        /// <param name="sql">Out parameter INSERT listing fields and values</param>
        /// <param name="parameters">Out parameter SQL query parameter collection</param>
        public void GetInsertValues(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, Dictionary<string, string> valueGenerator, Dictionary<string, string> decodes)
        {
            // The sql and parameters arguments are passed by ref, so the internal builder can
            // extend what the caller already holds.
            CommandTextBuilderInternal.Instance.GetInsertValuesInternal(fieldValues, ref sql, ref parameters,
                valueGenerator, decodes);
        }

        #endregion

        #region GetSqlRowDelete

        /// <summary>
        /// When useOptimisticLocking is set, the old field values are handed on with the primary
        /// keys, so the WHERE clause can depend on more than the keys.
        /// </summary>
        public void GetSqlRowDelete(string tableName, Hashtable oldFieldValues, bool useOptimisticLocking, string[] primaryKeys, ref string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            CommandTextBuilderInternal.Instance.GetSqlRowDeleteInternal(tableName, oldFieldValues, useOptimisticLocking,
                primaryKeys,
                ref sql, ref parameters, visualizations, decodes);
        }

        #endregion

        #region GetSqlRowInsert

        /// <summary>
        /// Build the insert SQL statement for the row thgrough the provided collection of value pairs; returns the string and the parameters
        /// </summary>
        /// <param name="tableName">Name of the table to write into</param>
        /// <param name="newFieldValues">The collection of value pairs used for the insert sql</param>
        /// <param name="sql">The out parameter with the insert SQL statement</param>
        /// <param name="parameters">The out parameter with the parameters used into the insert SQL statement</param>
        public void GetSqlRowInsert(string tableName, Hashtable newFieldValues, out string sql, ref DbParameter[] parameters, Dictionary<string, string> valueGenerator, Dictionary<string, string> decodes, Dictionary<string, bool> visualizations, bool[] isFieldCounter)
        {
            // The sql is an out value and is always replaced; the parameters are passed by ref so
            // an existing array can be reused or extended.
            CommandTextBuilderInternal.Instance.GetSqlRowInsertInternal(tableName, newFieldValues, out sql, ref parameters, valueGenerator, decodes,
                visualizations, isFieldCounter);
        }

        #endregion

        #region GetSqlRowSelect

        /// <summary>
        /// Build the select SQL statement for the row thgrough the provided collection of value pairs; returns the string and the parameters
        /// </summary>
        /// <param name="tableName">Name of the table to read from</param>
        /// <param name="sql">The out parameter with the select SQL statement</param>
        /// <param name="parameters">The parameter with the fields where build the WHERE condition</param>
        public void GetSqlRowSelect(string tableName, out string sql, params DbParameter[] parameters)
        {
            // The WHERE condition is built only from the given parameters; with none given, no
            // filter values are passed in.
            sql = CommandTextBuilderInternal.Instance.GetSqlRowSelectInternal(tableName, parameters);
        }

        /// <summary>
        /// Build the select SQL statement for the row thgrough the provided collection of value pairs; returns the string and the parameters
        /// </summary>
        /// <param name="tableName">Name of the table to read from</param>
        /// <param name="oldFieldValues">The collection of value pairs used for the WHERE condition in the sql</param>
        /// <param name="sql">The out parameter with the select SQL statement</param>
        /// <param name="parameters">The out parameter with the parameters used into the select SQL statement</param>
        public void GetSqlRowSelect(string tableName, Hashtable newFieldValues, Hashtable oldFieldValues, out string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            // Only oldFieldValues is forwarded; newFieldValues is accepted but never read here.
            CommandTextBuilderInternal.Instance.GetSqlRowSelectInternal(tableName, oldFieldValues, out sql, ref parameters,
                visualizations, decodes);
        }

        #endregion

        #region GetSqlRowUpdate

        public void GetSqlRowUpdate(string tableName, Hashtable newFieldValues, Hashtable oldFieldValues, bool useOptimisticLocking, out string sql, ref DbParameter[] parameters, string[] primaryKeys, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes, Dictionary<string, bool> isCounterField)
        {
            // Both the new and the old values go through, so the SET part and the WHERE part come
            // from separate sets of values.
            CommandTextBuilderInternal.Instance.GetSqlRowUpdateInternal(tableName, newFieldValues, oldFieldValues,
                useOptimisticLocking,
                out sql, ref parameters, primaryKeys, visualizations, decodes, isCounterField);
        }

        #endregion

        #region GetStringArrayFromSelect

        public string[] GetStringArrayFromSelect(string sqlSelect, params DbParameter[] parameters)
        {
            // This overload takes ready-made DbParameter objects.
            return CommandTextBuilderInternal.Instance.GetStringArrayFromSelectInternal(sqlSelect, parameters);
        }

        public string[] GetStringArrayFromSelect(string sqlSelect, params object[] parameterValues)
        {
            // This overload takes raw values and passes sqlSelect by ref, so the internal builder
            // may rewrite the query text while it binds the values.
            return CommandTextBuilderInternal.Instance.GetStringArrayFromSelectInternal(ref sqlSelect,
                parameterValues);
        }

        #endregion

        #region GetUpdateSet

        public void GetUpdateSet(Hashtable fieldValues, ref string sql, out DbParameter[] parameters, string[] primaryKeys, Dictionary<string, string> decodes, Dictionary<string, bool> visualizations, Dictionary<string, bool> isCounterField)
        {
            // The parameters are an out value, so any array the caller passes in is discarded.
            CommandTextBuilderInternal.Instance.GetUpdateSetInternal(fieldValues, ref sql, out parameters,
                primaryKeys, decodes, visualizations, isCounterField);
        }

        #endregion

        #region GetWhere

        public string GetWhere(params DbParameter[] parameters)
        {
            return CommandTextBuilderInternal.Instance.GetWhereInternal(parameters);
        }

        public string GetWhere(out DbParameter[] parameters, params WritableTuplet<string, object>[] values)
        {
            // The internal builder returns the condition through an out value; it is handed back
            // here as the return value.
            string result;
            CommandTextBuilderInternal.Instance.GetWhereInternal(values, out parameters, out result);
            return result;
        }

        public string GetWhere(out DbParameter[] parameters, Dictionary<string, object> values)
        {
            // Same as the tuple overload, but the names and values come from a dictionary.
            string result;
            CommandTextBuilderInternal.Instance.GetWhereInternal(values, out parameters, out result);
            return result;
        }

        /// <summary>
        /// Build the where condition for the SQL statement for the row thgrough the provided collection of value pairs; returns the posizioned parameters
        /// </summary>
        /// <param name="fieldValues">The collection of value pairs used for the WHERE condition in the sql</param>
        /// <param name="sql">The where condition</param>
        /// <param name="parameters">The out parameters used into the SQL statement</param>
        public void GetWhere(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            // The sql and parameters are passed by ref so the condition can be added to a
            // statement that is already under construction.
            CommandTextBuilderInternal.Instance.GetWhereInternal(fieldValues, ref sql, ref parameters, visualizations,
                decodes);
        }

        #endregion

        #endregion
    }
}
