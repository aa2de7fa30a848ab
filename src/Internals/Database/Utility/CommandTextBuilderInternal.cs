namespace DataAccessLibrary.Internals.Database.Utility
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using CoreLibrary.Conversion;
    using DataAccessLibrary.DataAccess;
    using DataAccessLibrary.DataAccess.DataBaseSchema;
    using DataAccessLibrary.Model.Base.Tuples;
    using DataAccessLibrary.Utility.Base.Array;
    using DataAccessLibrary.Utility.HelperClasses;

    /// <summary>
    /// Stateless singleton that builds SQL text together with the DbParameter array it needs.
    /// Throughout, the order of entries in each parameter array matches the order of their
    /// placeholders in the SQL text. That matters for OleDb, where every placeholder is a
    /// positional "?".
    /// </summary>
    public class CommandTextBuilderInternal
    {
        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static CommandTextBuilderInternal Instance { get; } = new CommandTextBuilderInternal();

        /// <summary>
        /// Prevents a default instance of the <see cref="CommandTextBuilderInternal"/> class from being created.
        /// </summary>
        private CommandTextBuilderInternal()
        {
        }

        /// <summary>
        /// The extract used old field values.
        /// </summary>
        /// <param name="oldFieldValues">
        /// The old field values.
        /// </param>
        /// <param name="useOptimisticLocking">
        /// The use optimistic locking.
        /// </param>
        /// <param name="primaryKeys">
        /// The primary keys.
        /// </param>
        /// <returns>
        /// The <see cref="Hashtable"/>.
        /// </returns>
        internal Hashtable ExtractUsedOldFieldValues(Hashtable oldFieldValues, bool useOptimisticLocking, string[] primaryKeys)
        {
            // With optimistic locking the WHERE clause compares every old value, so the row
            // matches only if no column changed since it was read. Without it, only the primary
            // keys are compared.
            if (useOptimisticLocking)
            {
                // Returns the caller's own table rather than a copy, so later changes to it are
                // visible here.
                return oldFieldValues;
            }

            var usedOldFieldValues = new Hashtable();
            // Each key is read from oldFieldValues. A key absent there is added with a null value
            // and is not skipped.
            foreach (string primaryKey in primaryKeys)
            {
                usedOldFieldValues.Add(primaryKey, oldFieldValues[primaryKey]);
            }

            return usedOldFieldValues;
        }

        /// <summary>
        /// Ritorna il campo di una tabella che contiene una determinata parte di testo
        /// </summary>
        /// <param name="tableName">Nome della tabella in cui cercare il campo</param>
        /// <param name="partName">Stringa di cui il campo da cercare deve essere composto</param>
        /// <returns>Il campo trovato, null se non ne viene trovato nessuno</returns>
        internal string GetColumnContainingNameInternal(string tableName, string partName)
        {
            // Returns the shortest column name of the table that contains partName. Contains is
            // case-sensitive, and on a tie in length the first name in schema order wins. Example:
            // for "Id" among "CustomerId" and "Id", the result is "Id". Returns null when no name
            // matches.
            string[] fieldNames;
            List<string> lstFieldNames;
            int intBestSel;
            int intBestLen;
            Type[] fieldTypes;
            string[] fieldValues;
            int[] fieldLengths;
            string[] fieldFormats;
            bool[] fieldIsPrimaryKey;
            bool[] IsCounterField;
            SchemaUtility.Instance.GetSchema(tableName, out fieldNames, out fieldTypes, out fieldValues, out fieldLengths, out fieldFormats, out fieldIsPrimaryKey, out IsCounterField);
            lstFieldNames = new List<string>();
            foreach (string fieldName in fieldNames)
            {
                if (fieldName.Contains(partName))
                {
                    lstFieldNames.Add(fieldName);
                }
            }

            //Cerco il campo più adatto
            intBestSel = -1;
            intBestLen = int.MaxValue;
            for (int i = 0; i < lstFieldNames.Count; i++)
            {
                // Because of the Min, intLunghezza is below intBestLen only when this name is
                // strictly shorter than the best found so far.
                int intLunghezza = Math.Min(intBestLen, lstFieldNames[i].Length);
                if (intLunghezza < intBestLen)
                {
                    intBestSel = i;
                    intBestLen = intLunghezza;
                }
            }

            if (intBestSel != -1)
            {
                return lstFieldNames[intBestSel];
            }

            return null;
        }

        /// <summary>
        /// The get insert fields internal.
        /// </summary>
        /// <param name="fieldValues">
        /// The field values.
        /// </param>
        /// <param name="fieldNames">
        /// The field names.
        /// </param>
        /// <param name="isCounterField">
        /// The is counter field.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        internal string GetInsertFieldsInternal(Hashtable fieldValues, string[] fieldNames, bool[] isCounterField, Dictionary<string, bool> visualizations)
        {
            // Builds the " (col1, col2)" column list of an INSERT. For SqlClient, counter columns
            // are left out because the server generates their values.
            int providedInitialFields = fieldValues.Count;
            if (DataBase.Instance.ProviderName == "System.Data.SqlClient")
            {
                // fieldNames and isCounterField are indexed by position, so both must follow the
                // key order of visualizations.
                for (int i = 0; i < visualizations.Count; i++)
                {
                    if (isCounterField[i])
                    {
                        providedInitialFields--;
                        // This removes the counter fields from the caller's table itself.
                        // GetInsertValuesInternal runs afterwards on the same table, so the VALUES
                        // list loses the same columns and the two lists stay the same length.
                        fieldValues.Remove(fieldNames[i]);
                    }
                }
            }

            DbParameter[] parameters = new DbParameter[providedInitialFields];
            string sql = null;
            // Only the SourceColumn of these parameters is used here. The order comes from the
            // Hashtable's enumeration, and GetInsertValuesInternal relies on getting the same
            // order for the same table.
            this.GetParameters(fieldValues, ref sql, ref parameters, true, false);
            sql = sql + " (";
            for (int i = 0; i <= fieldValues.Count - 1; i++)
            {
                sql = sql + parameters[i].SourceColumn + ", ";
            }

            // Removes the trailing ", " before closing the parenthesis.
            return sql.Substring(0, sql.Length - 2) + ")";
        }

        /// <summary>
        /// The get insert values internal.
        /// </summary>
        /// <param name="fieldValues">
        /// The field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="valueGenerator">
        /// The value generator.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        internal void GetInsertValuesInternal(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, Dictionary<string, string> valueGenerator, Dictionary<string, string> decodes)
        {
            // The caller must pass a non-null array, although it is replaced by a new one.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            parameters = new DbParameter[fieldValues.Count];
            this.GetParameters(fieldValues, ref sql, ref parameters, true, false);
            sql = sql + " VALUES (";
            for (int i = 0; i <= parameters.Length - 1; i++)
            {
                string saveExpression = "{0}";
                saveExpression = this.GetSaveExpression(parameters, decodes, i, saveExpression);
                // A generator expression replaces the parameter only when a non-empty generator
                // exists for the column and the supplied value is null or an empty string. The
                // expression is written into the SQL in parentheses, for example "(NEXT VALUE FOR
                // seq)".
                if (valueGenerator != null && valueGenerator.ContainsKey(parameters[i].SourceColumn) && valueGenerator[parameters[i].SourceColumn] != null && valueGenerator[parameters[i].SourceColumn] != "" && (fieldValues[parameters[i].SourceColumn] == null || fieldValues[parameters[i].SourceColumn].ToString() == ""))
                {
                    sql = sql + "(" + valueGenerator[parameters[i].SourceColumn] + "), ";
                    // That slot of the parameter array is left null, so whoever executes the
                    // command must skip null entries.
                    parameters[i] = null;
                }
                else
                {
                    // The save expression wraps the parameter name. For example, "UPPER({0})" with
                    // "@NewName" becomes "UPPER(@NewName)".
                    sql = sql + string.Format(saveExpression, parameters[i].ParameterName ?? "") + ", ";
                }
            }

            // Removes the trailing ", " before closing the VALUES list.
            sql = sql.Substring(0, sql.Length - 2) + ")";
        }

        /// <summary>
        /// The get parameters.
        /// </summary>
        /// <param name="fieldValues">
        /// The field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="addNew">
        /// The add new.
        /// </param>
        /// <param name="addModifiedSourceColumn">
        /// The add modified source column.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        internal void GetParameters(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, bool addNew, bool addModifiedSourceColumn)
        {
            // Creates one parameter per Hashtable key, in enumeration order, and leaves sql
            // untouched. Names are the provider prefix (or "@" by default), followed by "New" when
            // addNew is true, followed by the key. For example, the key Code gives "@NewCode" or
            // "@Code". OleDb parameters are always named "?".
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // The enumerator is moved onto the first key before the loop. Each iteration then
            // reads Current and advances at the end, so index i matches the i-th key.
            var valuesEnum = fieldValues.Keys.GetEnumerator();
            valuesEnum.MoveNext();
            parameters = new DbParameter[fieldValues.Count];
            for (int i = 0; i <= fieldValues.Count - 1; i++)
            {
                var providerName = DataBase.Instance.ProviderName;
                switch (providerName)
                {
                    case "System.Data.OleDb":
                        parameters[i] = new System.Data.OleDb.OleDbParameter() { ParameterName = "?" };
                        break;
                    default:
                        // Parameters come from the active provider's factory, so their concrete
                        // type matches the connection.
                        parameters[i] = DataBase.Instance.Factory.CreateParameter();
                        if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName))
                        {
                            if (addNew)
                            {
                                if (valuesEnum.Current != null)
                                {
                                    parameters[i].ParameterName = DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].ParameterPrefix + "New" + valuesEnum.Current;
                                }
                            }
                            else if (valuesEnum.Current != null)
                            {
                                parameters[i].ParameterName = DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].ParameterPrefix + valuesEnum.Current;
                            }
                        }
                        else if (addNew)
                        {
                            if (valuesEnum.Current != null)
                            {
                                parameters[i].ParameterName = "@New" + valuesEnum.Current;
                            }
                        }
                        else if (valuesEnum.Current != null)
                        {
                            parameters[i].ParameterName = "@" + valuesEnum.Current;
                        }

                        break;
                }

                if (valuesEnum.Current != null)
                {
                    parameters[i].Value = fieldValues[valuesEnum.Current.ToString()];
                    // SourceColumn normally equals the key. GetWhereInternal and
                    // GetUpdateSetInternal look values up by SourceColumn, so they call this with
                    // addModifiedSourceColumn set to false.
                    parameters[i].SourceColumn = (addModifiedSourceColumn ? "New" : "") + valuesEnum.Current;
                }

                valuesEnum.MoveNext();
            }
        }

        /// <summary>
        /// The get save expression.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="saveExpressions">
        /// The save expressions.
        /// </param>
        /// <param name="i">
        /// The i.
        /// </param>
        /// <param name="saveExpression">
        /// The save expression.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        internal string GetSaveExpression(DbParameter[] parameters, Dictionary<string, string> saveExpressions, int i, string saveExpression)
        {
            // Returns the column-specific template from saveExpressions when one is present and
            // non-empty. Otherwise it returns the saveExpression passed in, which may be null.
            if (saveExpressions != null && saveExpressions.ContainsKey(parameters[i].SourceColumn) && saveExpressions[parameters[i].SourceColumn] != null && saveExpressions[parameters[i].SourceColumn] != "")
            {
                saveExpression = saveExpressions[parameters[i].SourceColumn];
            }

            return saveExpression;
        }

        /// <summary>
        /// The get sql row delete internal.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="oldFieldValues">
        /// The old field values.
        /// </param>
        /// <param name="useOptimisticLocking">
        /// The use optimistic locking.
        /// </param>
        /// <param name="primaryKeys">
        /// The primary keys.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        /// <exception cref="Exception">
        /// </exception>
        internal void GetSqlRowDeleteInternal(string tableName, Hashtable oldFieldValues, bool useOptimisticLocking, string[] primaryKeys, ref string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            // Requires a non-null sql even though the text is replaced here.
            if (sql == null)
            {
                throw new ArgumentNullException("sql");
            }

            sql = "DELETE FROM " + tableName + " WHERE ";
            // The WHERE clause uses either all old values or only the keys, depending on
            // optimistic locking.
            var oldFieldValuesToUse = this.ExtractUsedOldFieldValues(oldFieldValues, useOptimisticLocking, primaryKeys);
            try
            {
                this.GetWhereInternal(oldFieldValuesToUse, ref sql, ref parameters, visualizations, decodes);
            }
            catch (Exception ex)
            {
                // The original exception is kept in DbError before it is wrapped and rethrown.
                DataBase.Instance.DbError = ex;
                throw new ExceptionThrower().CreateException("Error in GetSqlRowDelete", ex);
            }
        }

        /// <summary>
        /// The get sql row insert internal.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="newFieldValues">
        /// The new field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="valueGenerator">
        /// The value generator.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="isFieldCounter">
        /// The is field counter.
        /// </param>
        /// <exception cref="Exception">
        /// </exception>
        internal void GetSqlRowInsertInternal(string tableName,
                                              Hashtable newFieldValues,
                                              out string sql,
                                              ref DbParameter[] parameters,
                                              Dictionary<string, string> valueGenerator,
                                              Dictionary<string, string> decodes,
                                              Dictionary<string, bool> visualizations,
                                              bool[] isFieldCounter)
        {
            // Column names are taken in the key order of visualizations, which must match the
            // positions in isFieldCounter.
            string[] fieldNames = new string[visualizations.Keys.Count];
            int i = 0;
            foreach (string key in visualizations.Keys)
            {
                fieldNames[i] = key;
                i++;
            }

            // The column list must be built before the values, because it removes counter fields
            // from newFieldValues.
            sql = "INSERT INTO " + tableName + this.GetInsertFieldsInternal(newFieldValues, fieldNames, isFieldCounter, visualizations);
            try
            {
                this.GetInsertValuesInternal(newFieldValues, ref sql, ref parameters, valueGenerator, decodes);
            }
            catch (Exception ex)
            {
                DataBase.Instance.DbError = ex;
                throw new ExceptionThrower().CreateException("Error in GetSqlRowInsert", ex);
            }
        }

        /// <summary>
        /// The get sql row select internal.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        internal string GetSqlRowSelectInternal(string tableName, DbParameter[] parameters)
        {
            // Builds "SELECT * ... WHERE col=@col AND ..." from ready-made parameters. When
            // SourceColumn is empty, the column name is the parameter name without a leading ":"
            // or "@". For example, "@Code" gives "Code=@Code".
            string sql = "SELECT * FROM " + tableName + " WHERE ";
            for (int i = 0; i <= parameters.Length - 1; i++)
            {
                string fieldName;
                if (!string.IsNullOrEmpty(parameters[i].SourceColumn))
                {
                    fieldName = parameters[i].SourceColumn;
                }
                else if (parameters[i].ParameterName.Substring(0, 1) == ":" || parameters[i].ParameterName.Substring(0, 1) == "@")
                {
                    fieldName = parameters[i].ParameterName.Substring(1, parameters[i].ParameterName.Length - 1);
                }
                else
                {
                    fieldName = parameters[i].ParameterName;
                }

                sql = sql + fieldName + "=" + parameters[i].ParameterName + " AND ";
            }

            // Cuts the last "AND ", which leaves a trailing space.
            sql = sql.Substring(0, sql.Length - 4);
            return sql;
        }

        /// <summary>
        /// The get sql row select internal.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="oldFieldValues">
        /// The old field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        internal void GetSqlRowSelectInternal(string tableName, Hashtable oldFieldValues, out string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            // Only fields marked true in visualizations end up in the WHERE clause. The parameters
            // passed in are ignored and replaced.
            sql = "select * from " + tableName + " WHERE ";
            DbParameter[] newParameters = null;
            this.GetWhereInternal(oldFieldValues, ref sql, ref newParameters, visualizations, decodes);
            parameters = newParameters;
        }

        /// <summary>
        /// The get sql row update internal.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="newFieldValues">
        /// The new field values.
        /// </param>
        /// <param name="oldFieldValues">
        /// The old field values.
        /// </param>
        /// <param name="useOptimisticLocking">
        /// The use optimistic locking.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="primaryKeys">
        /// The primary keys.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        /// <param name="isCounterField">
        /// The is counter field.
        /// </param>
        /// <exception cref="ExceptionThrower">
        /// </exception>
        internal void GetSqlRowUpdateInternal(string tableName, Hashtable newFieldValues, Hashtable oldFieldValues, bool useOptimisticLocking, out string sql, ref DbParameter[] parameters, string[] primaryKeys, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes, Dictionary<string, bool> isCounterField)
        {
            // Builds "UPDATE t SET ... WHERE ...". Only columns whose new value differs from the
            // old one are set.
            var oldFieldValuesToUse = this.ExtractUsedOldFieldValues(oldFieldValues, useOptimisticLocking, primaryKeys);
            sql = "UPDATE " + tableName;
            DbParameter[] sqlUpdateSetParameters;
            var newFieldValuesToUpdate = new Hashtable();
            var valuesEnum = newFieldValues.Keys.GetEnumerator();
            valuesEnum.MoveNext();
            for (int i = 0; i <= newFieldValues.Count - 1; i++)
            {
                // Whether a field is considered is decided by its key in visualizations.
                if (visualizations != null && visualizations[valuesEnum.Current.ToString()])
                {
                    if (valuesEnum.Current != null)
                    {
                        // A null new value is treated as DBNull, so a DBNull old value compares as
                        // unchanged.
                        object newFieldValue = newFieldValues[valuesEnum.Current.ToString()] ?? DBNull.Value;
                        object oldFieldValue = oldFieldValues[valuesEnum.Current.ToString()];
                        if (!newFieldValue.Equals(oldFieldValue))
                        {
                            // The value stored is DBNull for nulls and the original object
                            // otherwise.
                            newFieldValuesToUpdate.Add(valuesEnum.Current.ToString(), newFieldValue == DBNull.Value ? DBNull.Value : newFieldValues[valuesEnum.Current.ToString()]);
                        }
                    }
                }

                valuesEnum.MoveNext();
            }

            // Nothing changed, so the update is refused instead of sending an empty SET.
            if (newFieldValuesToUpdate.Count <= 0)
            {
                throw new ExceptionThrower().CreateException(DataAccessLibrary.Utility.Base.StringResource.Instance.GetString("Non ci sono informazioni da aggiornare."));
            }

            this.GetUpdateSetInternal(newFieldValuesToUpdate, ref sql, out sqlUpdateSetParameters, primaryKeys, decodes, visualizations, isCounterField);
            DbParameter[] sqlUpdateWhereParameters = null;
            // The WHERE clause is appended to the text, which GetUpdateSetInternal ended with "
            // WHERE ".
            this.GetWhereInternal(oldFieldValuesToUse, ref sql, ref sqlUpdateWhereParameters, visualizations, decodes);
            // SET parameters come first, then WHERE parameters, which is the same order as their
            // placeholders in the text.
            parameters = new DbParameter[sqlUpdateSetParameters.Length + sqlUpdateWhereParameters.Length];
            for (int i = 0; i <= sqlUpdateSetParameters.Length - 1; i++)
            {
                parameters[i] = sqlUpdateSetParameters[i];
            }

            for (int i = 0; i <= sqlUpdateWhereParameters.Length - 1; i++)
            {
                parameters[i + sqlUpdateSetParameters.Length] = sqlUpdateWhereParameters[i];
            }
        }

        /// <summary>
        /// Gets the string array from select internal.
        /// </summary>
        /// <param name="sqlSelect">The SQL select.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>String array.</returns>
        internal string[] GetStringArrayFromSelectInternal(string sqlSelect, DbParameter[] parameters)
        {
            // Returns column 0 of every row as a string, in reader order. An empty result gives an
            // empty array.
            var dr = DataReaderUtility.Instance.GetDataReaderWithDbParameters(sqlSelect, parameters);
            var valuesArray = new System.Collections.Specialized.StringCollection();
            while (dr.Read())
            {
                valuesArray.Add(DbConvert.Instance.ToString(dr[0]));
            }

            var retArray = new string[valuesArray.Count];
            valuesArray.CopyTo(retArray, 0);
            dr.Close();
            return retArray;
        }

        /// <summary>
        /// Gets the string array from select internal.
        /// </summary>
        /// <param name="sqlSelect">The SQL select.</param>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>String array.</returns>
        internal string[] GetStringArrayFromSelectInternal(ref string sqlSelect, object[] parameterValues)
        {
            // Each value becomes an AnsiString parameter named from "Par" plus its index. For
            // example, two values give Par0 and Par1.
            DbParameter[] dbParametri = new DbParameter[parameterValues.Length];
            for (int i = 0; i < parameterValues.Length; i++)
            {
                dbParametri[i] = ParameterUtility.Instance.GetParameter<DbParameter>("Par" + i, System.Data.DbType.AnsiString, parameterValues[i]);
                // The caller's array is overwritten with the parameter names so that string.Format
                // can put them into the {0}, {1}… placeholders of sqlSelect.
                parameterValues[i] = dbParametri[i].ParameterName;
            }

            // sqlSelect is returned to the caller through ref with the names substituted.
            sqlSelect = string.Format(sqlSelect, parameterValues);
            return this.GetStringArrayFromSelectInternal(sqlSelect, dbParametri);
        }

        /// <summary>
        /// The get update set internal.
        /// </summary>
        /// <param name="fieldValues">
        /// The field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="primaryKeys">
        /// The primary keys.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="isCounterField">
        /// The is counter field.
        /// </param>
        /// <exception cref="ExceptionThrower">
        /// </exception>
        internal void GetUpdateSetInternal(Hashtable fieldValues, ref string sql, out DbParameter[] parameters, string[] primaryKeys, Dictionary<string, string> decodes, Dictionary<string, bool> visualizations, Dictionary<string, bool> isCounterField)
        {
            // Appends " SET col = expr, ..." and ends with " WHERE ". Counter fields that are also
            // primary keys are left out of SET, and their parameters are dropped.
            parameters = new DbParameter[fieldValues.Count];
            this.GetParameters(fieldValues, ref sql, ref parameters, true, false);
            DbParameter[] newParameters = new DbParameter[fieldValues.Count];
            sql = sql + " SET ";
            int numberOfPrimaryKeys = 0;
            bool anyFieldSet = false;
            for (int i = 0; i <= fieldValues.Count - 1; i++)
            {
                bool primaryKey = false;
                // isCounterField is only consulted when visualizations is non-null. A column
                // missing from isCounterField throws KeyNotFoundException.
                if (visualizations != null && isCounterField[parameters[i].SourceColumn])
                {
                    for (int j = 0; j <= primaryKeys.Length - 1; j++)
                    {
                        if (parameters[i].SourceColumn == primaryKeys[j])
                        {
                            primaryKey = true;
                            break;
                        }
                    }
                }

                if (!primaryKey)
                {
                    string saveExpression = "{0}";
                    saveExpression = this.GetSaveExpression(parameters, decodes, i, saveExpression);
                    sql = sql + parameters[i].SourceColumn + " = " + string.Format(saveExpression, parameters[i].ParameterName) + ", ";
                    // numberOfPrimaryKeys counts the fields skipped so far, so kept parameters are
                    // packed without gaps. For example, with fields A(pk), B, C, B goes to slot 0
                    // and C to slot 1.
                    newParameters[i - numberOfPrimaryKeys] = parameters[i];
                    anyFieldSet = true;
                }
                else
                {
                    numberOfPrimaryKeys++;
                }
            }

            // Every candidate was a primary key counter field, so there is nothing to set.
            if (!anyFieldSet)
            {
                throw new ExceptionThrower().CreateException(DataAccessLibrary.Utility.Base.StringResource.Instance.GetString("Nessun dato da aggiornare"));
            }

            // Trims the packed array to the number of kept parameters. For example, 3 fields with
            // 1 skipped gives 2.
            newParameters = ArrayHelper<DbParameter>.CopyArray(newParameters, new DbParameter[newParameters.Length - numberOfPrimaryKeys]);
            parameters = newParameters;
            sql = sql.Substring(0, sql.Length - 2) + " WHERE ";
        }

        /// <summary>
        /// Gets the where internal.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>String where internal.</returns>
        internal string GetWhereInternal(DbParameter[] parameters)
        {
            // The " " sentinel marks that nothing has been written yet, so " AND " goes only
            // between conditions. A non-empty result therefore starts with a space.
            string retValue = " ";
            if (parameters == null || parameters.Length == 0)
            {
                // "1=1" keeps a WHERE clause valid when there are no conditions.
                retValue = "1=1";
            }
            else
            {
                foreach (var parameter in parameters)
                {
                    if (retValue != " ")
                    {
                        retValue += " AND ";
                    }

                    retValue += parameter.SourceColumn + "=" + parameter.ParameterName;
                }
            }

            return retValue;
        }

        /// <summary>
        /// The get where internal.
        /// </summary>
        /// <param name="values">
        /// The values.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="returnValue">
        /// The return value.
        /// </param>
        internal void GetWhereInternal(WritableTuplet<string, object>[] values, out DbParameter[] parameters, out string returnValue)
        {
            // Conditions are compared as AnsiString parameters whose names are the tuple keys, and
            // they appear in array order.
            parameters = new DbParameter[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(values[i].Item1, System.Data.DbType.AnsiString, values[i].Item2);
            }

            returnValue = this.GetWhereInternal(parameters);
        }

        /// <summary>
        /// The get where internal.
        /// </summary>
        /// <param name="values">
        /// The values.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="returnValue">
        /// The return value.
        /// </param>
        internal void GetWhereInternal(Dictionary<string, object> values, out DbParameter[] parameters, out string returnValue)
        {
            // Conditions follow the dictionary's enumeration order, and every value is sent as
            // AnsiString.
            parameters = new DbParameter[values.Count];
            int i = 0;
            foreach (string parameterName in values.Keys)
            {
                parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>(parameterName, System.Data.DbType.AnsiString, values[parameterName]);
                i++;
            }

            returnValue = this.GetWhereInternal(parameters);
        }

        /// <summary>
        /// The get where internal.
        /// </summary>
        /// <param name="fieldValues">
        /// The field values.
        /// </param>
        /// <param name="sql">
        /// The sql.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="visualizations">
        /// The visualizations.
        /// </param>
        /// <param name="decodes">
        /// The decodes.
        /// </param>
        internal void GetWhereInternal(Hashtable fieldValues, ref string sql, ref DbParameter[] parameters, Dictionary<string, bool> visualizations, Dictionary<string, string> decodes)
        {
            // Appends "col = expr AND ..." for the fields marked true in visualizations.
            // Parameters for other fields and for DBNull values are removed from the result.
            parameters = ArrayHelper<DbParameter>.CopyArray(parameters, new DbParameter[fieldValues.Count]);
            this.GetParameters(fieldValues, ref sql, ref parameters, false, false);
            int droppedCount = 0;
            for (int i = 0; i <= fieldValues.Count - 1; i++)
            {
                if (this.HaveToProcessField(parameters, visualizations, i))
                {
                    // If value is null insert IS NULL in place of = NULL
                    if (fieldValues[parameters[i].SourceColumn] != null && fieldValues[parameters[i].SourceColumn] is DBNull)
                    {
                        sql = sql + parameters[i].SourceColumn + " IS NULL AND ";
                        // "IS NULL" needs no parameter, so its slot is cleared and counted in
                        // droppedCount.
                        parameters[i] = null;
                        droppedCount++;
                    }
                    else
                    {
                        string saveExpression = this.GetSaveExpression(parameters, decodes, i, null);
                        if (saveExpression == null || saveExpression == "")
                        {
                            saveExpression = "{0}";
                        }

                        sql = sql + parameters[i].SourceColumn + " = " + string.Format(saveExpression, parameters[i].ParameterName) + " AND ";
                    }
                }
                else
                {
                    // Fields not marked true, or every field when visualizations is null, are
                    // dropped from both the text and the parameters.
                    parameters[i] = null;
                    droppedCount++;
                }
            }

            // The size is the field count minus the dropped entries. For example, 5 fields with 2
            // dropped gives 3.
            DbParameter[] newParameters = new DbParameter[fieldValues.Count - droppedCount];
            int newIndex = 0;
            for (int i = 0; i <= fieldValues.Count - 1; i++)
            {
                if (parameters[i] != null)
                {
                    newParameters[newIndex] = parameters[i];
                    newIndex++;
                }
            }

            parameters = newParameters;
            // Cuts the last "AND ", which leaves a trailing space.
            sql = sql.Substring(0, sql.Length - 4);
        }

        /// <summary>
        /// The have to process field.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="fieldsToProcess">
        /// The fields to process.
        /// </param>
        /// <param name="i">
        /// The i.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        internal bool HaveToProcessField(DbParameter[] parameters, Dictionary<string, bool> fieldsToProcess, int i)
        {
            // A null dictionary means no field is processed. A SourceColumn missing from the
            // dictionary throws KeyNotFoundException.
            bool ret = false;
            if (fieldsToProcess != null)
            {
                ret = fieldsToProcess[parameters[i].SourceColumn];
            }

            return ret;
        }
    }
}
