/*
 * Public entry point that renders a database, a table or a row array as text by delegating to
 * DatabaseDumperInternal.Instance. A table dump is the field list followed by the content, with ",
 * " as the default separator.
 */
using System.Data;
using DataAccessLibrary.Internals.Database.DatabaseHelpers;

namespace DataAccessLibrary.Database.DatabaseHelpers
{
    public class DatabaseDumper
    {

        public static DatabaseDumper Instance { get; } = new DatabaseDumper();

        internal DatabaseDumper()
        {
        }

        public string DumpDatabase(string connectionStringToRead)
        {
            return DatabaseDumperInternal.Instance.DumpDatabaseInternal(connectionStringToRead);
        }

        public string DumpTable(DataRow[] rows)
        {
            return this.DumpTable(rows, ", ");
        }

        public string DumpTable(DataTable table)
        {
            return this.DumpTable(table, ", ");
        }

        public string DumpTable(DataRow[] rows, string separator)
        {
            // Field part first, then content; this method adds no text between them.
            return this.DumpTableFields(rows,separator) + this.DumpTableContent(rows, separator);
        }

        public string DumpTable(DataTable table, string separator)
        {
            return this.DumpTableFields(table, separator) + this.DumpTableContent(table, separator);
        }

        public string DumpTableContent(DataTable table)
        {
            return this.DumpTableContent(table, ", ");
        }

        public string DumpTableContent(DataRow[] rows, string separator)
        {
            return DatabaseDumperInternal.Instance.DumpTableContentInternal(rows, separator);
        }

        public string DumpTableContent(DataTable table, string separator)
        {
            return DatabaseDumperInternal.Instance.DumpTableContentInternal(table, separator);
        }

        public string DumpTableFields(DataRow[] rows, string separator)
        {
            return DatabaseDumperInternal.Instance.DumpTableFieldsInternal(rows, separator);
        }

        public string DumpTableFields(DataTable table, string separator)
        {
            return DatabaseDumperInternal.Instance.DumpTableFieldsInternal(table, separator);
        }

    }
    

}
