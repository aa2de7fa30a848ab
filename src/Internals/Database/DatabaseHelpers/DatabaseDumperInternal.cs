/*
 * Renders database content as text. DumpDatabaseInternal points DataBase at a connection string
 * and then visits the tables in the order SqlExportOrderDiscoverer returns. For each table it
 * reads all rows and appends the INSERT statements SqlInsertGenerator builds from them. The
 * DumpTable methods turn DataRow arrays or a DataTable into separator-terminated lines: one line
 * of column names, or one line per row.
 */
namespace DataAccessLibrary.Internals.Database.DatabaseHelpers
{
    using System.Data;
    using System.Data.Common;
    using System.Text;
    using DataAccessLibrary.Database.ForeignKeys;
    using DataAccessLibrary.Database.GenSQL;
    using DataAccessLibrary.DataAccess;

    internal class DatabaseDumperInternal
    {
        private DatabaseDumperInternal()
        {
        }

        public static DatabaseDumperInternal Instance { get; } = new DatabaseDumperInternal();

        internal string DumpDatabaseInternal(string connectionStringToRead)
        {
            var tablesDump = new StringBuilder();
            // This writes shared DataBase state, and the new connection string stays set after the
            // call returns.
            DataBase.Instance.ConnectionStringToRead = connectionStringToRead;

            foreach (var table in new SqlExportOrderDiscoverer().GetTablesInRightOrderForExport())
            {
                // Schema and table are each wrapped in the provider's delimiters so that names with
                // spaces or reserved words still work.
                DbDataReader reader = DataReaderUtility.Instance.GetDataReader($"select * from {NameCleaner.Instance.PatchNamePutDelimiters(table.Item1)}");
                // Item1 is the table name, used both in the query and by the insert generator; the
                // dump keeps the discoverer's table order.
                tablesDump.Append(new SqlInsertGenerator().MakeInsertsFromDataReader(reader, table.Item1));
            }
            return tablesDump.ToString();
        }

        /// <summary>
        /// Each value is followed by the separator, the last one too, and each row ends with
        /// Environment.NewLine. With ";" a row (1, "a") gives "1;a;". DBNull prints as empty text,
        /// and each row uses its own table's column count. A null or empty array gives an empty
        /// string.
        /// </summary>
        internal string DumpTableContentInternal(DataRow[] rows, string separator)
        {
            string result;
            if (rows == null)
            {
                result = string.Empty;
            }
            else
            {
                var stringBuilder = new StringBuilder();
                foreach (DataRow r in rows)
                {
                    for (int k = 0; k < r.Table.Columns.Count; k++)
                    {
                        stringBuilder.Append(r[k] + separator);
                    }

                    stringBuilder.AppendLine();
                }
                result = stringBuilder.ToString();
            }
            return result;
        }

        /// <summary>
        /// Same output as the DataRow[] overload, for every row of table; a null table or a table
        /// with no rows gives an empty string.
        /// </summary>
        internal string DumpTableContentInternal(DataTable table, string separator)
        {
            string result;
            if (table == null)
            {
                result = string.Empty;
            }
            else
            {
                var stringBuilder = new StringBuilder();
                for (int k = 0; k < table.Rows.Count; k++)
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        stringBuilder.Append(table.Rows[k][i] + separator);
                    }

                    stringBuilder.AppendLine();
                }
                result = stringBuilder.ToString();
            }
            return result;
        }

        /// <summary>
        /// Writes the column names of the first row's table once, each followed by the separator,
        /// then a newline; the other rows are not examined. Null or empty input gives an empty
        /// string.
        /// </summary>
        internal string DumpTableFieldsInternal(DataRow[] rows, string separator)
        {
            string result;
            if (rows == null || rows.Length == 0)
            {
                result = string.Empty;
            }
            else
            {
                var stringBuilder = new StringBuilder();
                for (int j = 0; j < rows[0].Table.Columns.Count; j++)
                {
                    stringBuilder.Append(rows[0].Table.Columns[j].ColumnName);
                    stringBuilder.Append(separator);
                }

                stringBuilder.AppendLine();
                result = stringBuilder.ToString();
            }
            return result;
        }

        /// <summary>
        /// A table with no columns still gives a single newline; a null table gives an empty
        /// string.
        /// </summary>
        internal string DumpTableFieldsInternal(DataTable table, string separator)
        {
            string result;
            if (table == null)
            {
                result = string.Empty;
            }
            else
            {
                var stringBuilder = new StringBuilder();
                for (int j = 0; j < table.Columns.Count; j++)
                {
                    stringBuilder.Append(table.Columns[j].ColumnName);
                    stringBuilder.Append(separator);
                }

                stringBuilder.AppendLine();
                result = stringBuilder.ToString();
            }
            return result;
        }
    }
}
