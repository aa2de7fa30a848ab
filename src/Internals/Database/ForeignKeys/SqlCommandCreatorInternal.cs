/*
 * Turns field values and DbParameter arrays into SQL text (INSERT value lists, row selects and
 * WHERE clauses), and runs selects that return rows as object arrays or first-column values as
 * strings. Two overloads take plain values instead of parameters. They wrap each value in a
 * parameter named Par plus its index, write the parameter names back into the caller's array, and
 * format those names into the {n} placeholders of the SQL. Schema lookups go through
 * SchemaUtility, and queries through DataTableUtility and DataReaderUtility.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.ForeignKeys;

namespace DataAccessLibrary.Internals.Database.ForeignKeys
{
    public class SqlCommandCreatorInternal
    {
        private SqlCommandCreatorInternal()
        {
        }

        public static SqlCommandCreatorInternal Instance { get; } = new SqlCommandCreatorInternal();

        /// <summary>
        /// With optimistic locking, the caller's table itself is returned, holding every old value.
        /// Otherwise a new table holds only the primary key entries, and a key absent from
        /// oldFieldValues maps to null. A primary key listed twice makes Hashtable.Add throw.
        /// </summary>
        internal Hashtable ExtractUsedOldFieldValuesInternal(Hashtable oldFieldValues, bool useOptimisticLocking,
            string[] primaryKeys)
        {
            Hashtable usedOldFieldValues;
            if (useOptimisticLocking)
            {
                usedOldFieldValues = oldFieldValues;
            }
            else
            {
                usedOldFieldValues = new Hashtable();
                foreach (var primaryKey in primaryKeys)
                {
                    usedOldFieldValues.Add(primaryKey, oldFieldValues[primaryKey]);
                }
            }
            return usedOldFieldValues;
        }

        /// <summary>
        /// Among the schema columns whose names contain partName (case-sensitive), returns the
        /// shortest; on a tie the earliest wins because the test is strict. Example: partName Id
        /// over OrderId, Id and CustomerId gives Id. No match gives null.
        /// </summary>
        internal string GetColumnContainingNameInternal(string tableName, string partName)
        {
            string[] columns;
            SchemaUtility.Instance.GetSchema(tableName, out columns, out _, out _, out _, out _, out _,
                out _);

            var matchingColumns = new StringCollection();
            foreach (var column in columns)
            {
                if (column.Contains(partName))
                {
                    matchingColumns.Add(column);
                }
            }

            var shortestColumn = -1;
            var shortestLength = int.MaxValue;
            for (var i = 0; i < matchingColumns.Count; i++)
            {
                var columnLength = matchingColumns[i].Length;
                if (columnLength < shortestLength)
                {
                    shortestColumn = i;
                    shortestLength = columnLength;
                }
            }

            if (shortestColumn != -1)
            {
                return matchingColumns[shortestColumn];
            }

            return null;
        }

        /// <summary>
        /// Returns each row's values in column order, with rows in the order the query returned
        /// them; an empty result gives an empty array.
        /// </summary>
        internal object[][] GetFieldArrayFromSelectInternal(string sqlSelect,
            DbParameter[] parameters)
        {
            var distinctValues = DataTableUtility.Instance.GetDataTableFromSelectWithDbParameters(sqlSelect,
                parameters);
            List<object[]> fields = new List<object[]>();
            for (var i = 0; i < distinctValues.Rows.Count; i++)
            {
                fields.Add(distinctValues.Rows[i].ItemArray);
            }

            var fieldArray = new object[fields.Count][];
            fields.CopyTo(fieldArray, 0);
            return fieldArray;
        }

        /// <summary>
        /// Example: "... WHERE A={0} AND B={1}" with two values becomes that text with the names of
        /// the parameters built for Par0 and Par1 in place of the placeholders. sqlSelect is
        /// updated for the caller, and the values array now holds those names instead of the
        /// values. All parameters are typed AnsiString.
        /// </summary>
        internal object[][] GetFieldArrayFromSelectInternal(ref string sqlSelect, object[] parameterValues)
        {
            var parameters = new DbParameter[parameterValues.Length];
            for (var i = 0; i < parameterValues.Length; i++)
            {
                parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>("Par" + i, DbType.AnsiString,
                    parameterValues[i]);
                parameterValues[i] = parameters[i].ParameterName;
            }

            sqlSelect = string.Format(sqlSelect, parameterValues);
            return GetFieldArrayFromSelectInternal(sqlSelect, parameters);
        }

        internal void GetInsertValuesInternal(Hashtable fieldValues, ref string sql,
            ref DbParameter[] parameters, Dictionary<string, string> valueGenerator,
            Dictionary<string, DataAccessLibrary.Utility.Database.Visualization.AssociatedField> decodes)
        {
            // The array passed in must be non-null, even though GetParameters replaces it with a
            // new one.
            if (parameters == null)
            {
                throw new System.ArgumentNullException("parameters");
            }

            // Fills sql and parameters from fieldValues; the loop below then appends one value
            // term per parameter, in the same order.
            ParameterUtility.Instance.GetParameters<DbParameter>(fieldValues, ref sql, out parameters, true, false);

            sql = sql + " VALUES (";

            for (var i = 0; i <= parameters.Length - 1; i++)
            {
                // A decode's SaveExpression replaces the default template, and its {0} receives
                // the parameter name.
                var sqlPart = "{0}";
                if (decodes != null && decodes.ContainsKey(parameters[i].SourceColumn) &&
                    !string.IsNullOrEmpty(decodes[parameters[i].SourceColumn].SaveExpression))
                {
                    sqlPart = decodes[parameters[i].SourceColumn].SaveExpression;
                }

                if (valueGenerator != null && valueGenerator.ContainsKey(parameters[i].SourceColumn) &&
                    valueGenerator[parameters[i].SourceColumn] != null &&
                    valueGenerator[parameters[i].SourceColumn] != "")
                {
                    // A column with a value generator whose field value is null or empty gets the
                    // generator's expression in parentheses instead of a parameter. Its slot in
                    // parameters is set to null, so callers must skip null entries when binding.
                    if (fieldValues[parameters[i].SourceColumn] == null ||
                        fieldValues[parameters[i].SourceColumn].ToString() == "")
                    {
                        sql = sql + "(" + valueGenerator[parameters[i].SourceColumn] + "), ";
                        parameters[i] = null;
                        continue;
                    }
                }

                sql = sql + string.Format(sqlPart, parameters[i].ParameterName) + ", ";
            }

            // Drops the last ", " separator and closes the list. Example: " VALUES (" followed by
            // "(gen), " and "p2, " ends as " VALUES ((gen), p2)".
            sql = sql.Substring(0, sql.Length - 2) + ")";
        }

        /// <summary>
        /// Column names come from SourceColumn, else from the parameter name without a leading : or
        /// @, else from the parameter name as is; the terms are joined with AND.
        /// </summary>
        internal string GetSqlRowSelectInternal(string tableName, DbParameter[] parameters)
        {
            var sqlSelect = "SELECT * FROM " + tableName + " WHERE ";

            for (var i = 0; i <= parameters.Length - 1; i++)
            {
                string fieldName;
                if (!string.IsNullOrEmpty(parameters[i].SourceColumn))
                {
                    fieldName = parameters[i].SourceColumn;
                }
                else if (parameters[i].ParameterName.Substring(0, 1) == ":" ||
                         parameters[i].ParameterName.Substring(0, 1) == "@")
                {
                    fieldName = parameters[i].ParameterName.Substring(1,
                        parameters[i].ParameterName.Length - 1);
                }
                else
                {
                    fieldName = parameters[i].ParameterName;
                }

                sqlSelect = sqlSelect + fieldName + "=" + parameters[i].ParameterName + " AND ";
            }

            // Cuts the final "AND " but leaves a trailing space. Example: one parameter @Id with
            // no SourceColumn gives "SELECT * FROM T WHERE Id=@Id ".
            sqlSelect = sqlSelect.Substring(0, sqlSelect.Length - 4);

            return sqlSelect;
        }

        internal string[] GetStringArrayFromSelectInternal(string sqlSelect, DbParameter[] parameters)
        {
            // Only the first column of each row is kept, converted by DbConvert; the reader is
            // closed once all rows are read.
            var reader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(sqlSelect, parameters);
            var result = new StringCollection();
            while (reader.Read())
            {
                result.Add(DbConvert.Instance.ToString(reader[0]));
            }

            reader.Close();
            var returnResult = new string[result.Count];
            result.CopyTo(returnResult, 0);

            return returnResult;
        }

        internal string[] GetStringArrayFromSelectInternal(ref string sqlSelect, object[] parameterValues)
        {
            var parameters = new DbParameter[parameterValues.Length];
            for (var i = 0; i < parameterValues.Length; i++)
            {
                parameters[i] = ParameterUtility.Instance.GetParameter<DbParameter>("Par" + i, DbType.AnsiString,
                    parameterValues[i]);
                parameterValues[i] = parameters[i].ParameterName;
            }

            sqlSelect = string.Format(sqlSelect, parameterValues);
            // Uses the same placeholder rewrite as the object[][] overload, but the query runs
            // through the public SqlCommandCreator.
            return new SqlCommandCreator().GetStringArrayFromSelect(sqlSelect, parameters);
        }

        internal string GetWhereInternal(string @operator, DbParameter[] parameters)
        {
            var where = " ";
            if (parameters == null || parameters.Length == 0)
            {
                where = "1=1";
            }
            else
            {
                foreach (var parameter in parameters)
                {
                    if (where != " ")
                    {
                        where += @operator;
                    }

                    where = where + parameter.SourceColumn + "=" + parameter.ParameterName;
                }
            }

            return where;
        }
    }
}
