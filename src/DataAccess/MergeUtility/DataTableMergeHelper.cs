/*
 * Compares two loads of a table and writes one load into a database table row by row.
 * GetDiffsTable matches rows by key values and keeps the new or changed rows of the current load.
 * MergeFromDataTable reads the target's schema and builds one parameter per matching column. It
 * then tries an UPDATE on the primary key and falls back to an INSERT when no row was hit. Each
 * statement runs on its own connection with fresh copies of the parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.DataAccess.Utility;
using DataAccessLibrary.Model.Delegates.DataAccess;

namespace DataAccessLibrary.DataAccess.MergeUtility
{
    /// <summary>
    /// Differences between two loads of a table, and their merge into a database table.
    /// </summary>
    public class DataTableMergeHelper
    {
        internal DataTableMergeHelper()
        {
        }

        public static DataTableMergeHelper Instance { get; } = new DataTableMergeHelper();

        /// <summary>
        /// The rows of current that previous lacks, or holds with other values, by primary key.
        /// </summary>
        public DataTable GetDiffsTable(DataTable current, DataTable previous, string[] primaryKeys)
        {
            // Clone copies the columns and constraints but no rows.
            DataTable diffs = current.Clone();
            foreach (DataRow row in current.Rows)
            {
                // Searches previous in full for each current row; keys match by Equals, so a boxed
                // 5 and 5L differ.
                DataRow old = previous.Rows.Cast<DataRow>().FirstOrDefault(p => primaryKeys.All(k => Equals(p[k], row[k])));
                // Values are compared by column position; rows found only in previous are not
                // reported.
                if (old == null || !old.ItemArray.SequenceEqual(row.ItemArray))
                {
                    diffs.ImportRow(row);
                }
            }
            return diffs;
        }

        /// <summary>
        /// Inserts each source row into the target table, or updates the row with its primary key
        /// values. The extra fields are written with each row (a SelectDefinition as a
        /// sub-select); with ignoreCounters other than 0, identity columns are not written.
        /// </summary>
        public int MergeFromDataTable(DataTable source, string targetTable, string sourceTableName, ProcessDataRowBeforeSave beforeSave, string[] primaryKeys, int ignoreCounters, params WritableTuplet<string, object>[] extraFieldDefaults)
        {
            SchemaUtility.Instance.GetSchema(targetTable, out string[] fieldNames, out _, out string[] schemaKeys, out _, out _, out _, out bool[] identity);
            // Keys given by the caller win; null falls back to the schema's keys.
            primaryKeys = primaryKeys ?? schemaKeys;
            int merged = 0;
            foreach (DataRow row in source.Rows)
            {
                var columns = new List<string>();
                var parameters = new List<DbParameter>();
                foreach (DataColumn column in source.Columns)
                {
                    // Source columns match target fields ignoring case; a column the target lacks
                    // is skipped, and so is an identity column when ignoreCounters is not 0.
                    int index = Array.FindIndex(fieldNames, f => string.Equals(f, column.ColumnName, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 || (ignoreCounters != 0 && identity[index]))
                    {
                        continue;
                    }
                    columns.Add(column.ColumnName);
                    // Names run Par0, Par1 and on by parameter count, so they stay distinct within
                    // the row.
                    DbParameter parameter = ParameterUtility.Instance.GetParameter<DbParameter>("Par" + parameters.Count, Utility.DbTypeMapper.Instance.ToDbType(column.DataType), row[column]);
                    parameter.SourceColumn = column.ColumnName;
                    parameters.Add(parameter);
                }
                DbParameter[] values = parameters.ToArray();
                // The callback sees the row and the parameters before any SQL text is built.
                beforeSave?.Invoke(row, values, targetTable, primaryKeys);
                // expressions[i] is what column i is written with: a parameter name here, or a
                // sub-select for an extra SelectDefinition.
                var expressions = columns.Select((c, i) => values[i].ParameterName).ToList();
                foreach (WritableTuplet<string, object> extra in extraFieldDefaults ?? new WritableTuplet<string, object>[0])
                {
                    columns.Add(extra.Item1);
                    if (extra.Item2 is SelectDefinition select)
                    {
                        expressions.Add("(" + select.SelectSql + ")");
                    }
                    else
                    {
                        // A null extra keeps DbType.Object, and GetParameter stores it as DBNull.
                        DbParameter parameter = ParameterUtility.Instance.GetParameter<DbParameter>("Par" + parameters.Count, DbType.Object, extra.Item2);
                        if (extra.Item2 != null)
                        {
                            parameter.DbType = Utility.DbTypeMapper.Instance.ToDbType(extra.Item2.GetType());
                        }
                        parameters.Add(parameter);
                        expressions.Add(parameter.ParameterName);
                    }
                }
                // Each key must be a written column or an extra field; otherwise FindIndex gives
                // -1 and the indexer throws.
                string where = string.Join(" AND ", primaryKeys.Select(k => NameCleaner.Instance.PatchNamePutDelimiters(k) + "=" + expressions[columns.FindIndex(c => string.Equals(c, k, StringComparison.OrdinalIgnoreCase))]));
                // Keys are left out of SET, so they are only matched, never changed.
                var set = columns.Select((c, i) => NameCleaner.Instance.PatchNamePutDelimiters(c) + "=" + expressions[i]).Where((s, i) => !primaryKeys.Contains(columns[i], StringComparer.OrdinalIgnoreCase));
                // With only keys to set, a count of the matching rows stands in for the update's
                // row count, so an existing row is not inserted again.
                int updated = set.Any()
                    ? SetUtility.Instance.SetDataWithDbParameters("UPDATE " + targetTable + " SET " + string.Join(", ", set) + " WHERE " + where, Copy(parameters))
                    : CountRows(targetTable, where, parameters);
                // Example: source columns Id and Name with key Id give UPDATE t SET [Name]=@Par1
                // WHERE [Id]=@Par0; if that hits no row, INSERT INTO t ([Id], [Name]) VALUES
                // (@Par0, @Par1).
                if (updated == 0)
                {
                    SetUtility.Instance.SetDataWithDbParameters("INSERT INTO " + targetTable + " (" + string.Join(", ", columns.Select(NameCleaner.Instance.PatchNamePutDelimiters)) + ") VALUES (" + string.Join(", ", expressions) + ")", Copy(parameters));
                }
                // Counts every source row, whether it was updated, inserted or already present.
                merged++;
            }
            return merged;
        }

        private static int CountRows(string targetTable, string where, List<DbParameter> parameters)
        {
            return CoreLibrary.Conversion.DbConvert.Instance.ToInt32(ScalarUtility.Instance.GetScalarWithDbParameters<object>("SELECT COUNT(*) FROM " + targetTable + " WHERE " + where, CommandType.Text, Copy(parameters)));
        }

        private static DbParameter[] Copy(List<DbParameter> parameters)
        {
            // Each command gets parameter objects of its own, not ones already added to an earlier
            // command.
            return ParameterUtility.Instance.RefreshParameters(parameters.ToArray());
        }
    }
}
