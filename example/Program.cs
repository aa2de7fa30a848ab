using System;
using System.Data.Common;
using System.IO;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.DatabaseHelpers;
using DataAccessLibrary.Database.DataUtility;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.FromXml;
using SqlServerStandIn;

namespace Example
{
    public class Author
    {
        public string Name { get; set; }
    }

    public class Book
    {
        public string Title { get; set; }
        public int Year { get; set; }
        public Author Author { get; set; }
    }

    /// <summary>
    /// A caller's round: tables for a class, two objects stored, the tables in foreign-key order,
    /// one table as CSV and the database as INSERTs.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The host registers the SQL Server provider; here that is the stand-in.
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerFactory.Instance);
            Console.WriteLine("Database: " + DataBase.Instance.ConnectionString.ConnectionString);

            var merge = new MergeTableFromObject { UseProperties = true, CreateImmediatly = true };
            // The tables must exist before objects are stored, so this call comes before the loop.
            merge.BuildStatementsForDatabase(null, typeof(Book), true);
            var author = new Author { Name = "Italo Svevo" };
            // Both books share one Author instance, so they refer to the same author object.
            foreach (var book in new[] { new Book { Title = "Senilita", Year = 1898, Author = author }, new Book { Title = "La coscienza di Zeno", Year = 1923, Author = author } })
            {
                // Only the first element of the returned array is printed.
                Console.WriteLine("Stored '" + book.Title + "' as " + merge.ProcessTableGivenNames(book, typeof(Book), false)[0]);
            }

            Console.WriteLine("Tables in export order:");
            foreach (var table in SqlExportOrderDiscoverer.Instance.GetTablesInRightOrderForExport())
            {
                // Item1 is the table name and Item2 holds its primary key columns, joined as "A,
                // B".
                Console.WriteLine("  " + table.Item1 + " (key " + string.Join(", ", table.Item2) + ")");
            }

            var csv = new StringWriter();
            // The CSV is written into an in-memory StringWriter, which is printed through its
            // ToString.
            CsvExporter.Instance.DoExportToStream(csv, "select * from Book order by Book_ID");
            Console.WriteLine("Book as CSV:" + Environment.NewLine + csv);

            // DumpDatabase is given the name of the connection-string entry, not the connection
            // string itself.
            Console.WriteLine("Dump:" + Environment.NewLine + DatabaseDumper.Instance.DumpDatabase(DataBase.Instance.ConnectionStringToRead));
        }
    }
}
