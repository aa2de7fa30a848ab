/*
 * Covers the export side of the library: CSV and fixed-width files, an Excel XML workbook, and a
 * nested XML tree built from a parent-id table, plus method caching, the table synchronizer and a
 * few converters. The constructor refills export_item with four rows whose names hold a comma,
 * double quotes and a '<', so each export is checked for quoting and escaping. Rows 2 and 4 point
 * to row 1 and row 3 points to row 2, which forms the tree. The invariant culture keeps formatting
 * the same on every machine.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Odbc;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.DataUtility;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Utility.Database.DataAccessUtility;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class ExportTests
    {
        public ExportTests()
        {
            TestDatabase.Use();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            TestDatabase.DropTables("export_item");
            SetUtility.Instance.SetData("create table export_item (id int, name varchar(30), parent_id int)");
            SetUtility.Instance.SetData("insert into export_item values (1, 'plain', null), (2, 'a,b \"q\"', 1), (3, 'c<d', 2), (4, 'e', 1)");
        }

        [Fact]
        public void CsvHoldsDelimitedAndFixedWidthRows()
        {
            var delimited = new StringWriter();
            CsvExporter.Instance.DoExportToStream(delimited, "select id, name, parent_id from export_item where id < {0} order by id", 3);
            // The header and each row end with a trailing comma, the null parent_id is empty, and
            // the name holding a comma is wrapped in quotes with its inner quotes doubled.
            Assert.Equal("id,name,parent_id,\r\n1,plain,,\r\n2,\"a,b \"\"q\"\"\",1,\r\n".Replace("\r\n", Environment.NewLine), delimited.ToString());

            string file = Path.GetTempFileName();
            // Widths 3 and 4 pad or cut each column: id 1 becomes "1  " and "plain" is cut to
            // "plai", with no quoting in this layout.
            CsvExporter.Instance.DoExport(false, false, new[] { 3, 4 }, file, "select id, name from export_item where id < {0} order by id", 3);
            Assert.Equal("1  plai\r\n2  a,b \r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(file));

            // A query that fails reaches the caller.
            Assert.ThrowsAny<Exception>(() => CsvExporter.Instance.DoExport(file, "select id from no_such_table", new object[0]));
            // Both the object-argument overload and the DbParameter overload are checked.
            Assert.ThrowsAny<Exception>(() => CsvExporter.Instance.DoExport(file, "select id from no_such_table", new DbParameter[0]));
        }

        [Fact]
        public void ExcelWorkbookIsWellFormedWithARowPerRecord()
        {
            var workbook = new StringWriter();
            ExcelExporter.Instance.DoExportToStream("Items \"all\"", workbook, "select id, name from export_item order by id");
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            XElement sheet = XDocument.Parse(workbook.ToString()).Root.Element(ss + "Worksheet");
            Assert.Equal("Items \"all\"", (string)sheet.Attribute(ss + "Name"));
            // The five rows are one header row and four records.
            Assert.Equal(5, sheet.Descendants(ss + "Row").Count());
            // Each row holds two Data cells, so index 7 is the name in the fourth row, id 3; the
            // text parsed back proves that "c<d" was escaped.
            Assert.Equal("c<d", sheet.Descendants(ss + "Data").ElementAt(7).Value);

            // Reading a workbook runs on a one-time connection of another provider than the main one.
            DbProviderFactories.RegisterFactory("System.Data.Odbc", OdbcFactory.Instance);
            // The main connection now names the ODBC provider, yet the select below still returns
            // the four rows through the SqlClient one-time settings.
            ConnectionStringInitializer.Instance.InitializeConnectionString(TestDatabase.ConnectionString, "System.Data.Odbc");
            DataBase.Instance.OneTimeConnectionString = new ConnectionStringSettings("Workbook", TestDatabase.ConnectionString, "System.Data.SqlClient");
            Assert.Equal(4, DataTableUtility.Instance.GetDataTableFromSelect("select * from export_item").Rows.Count);
        }

        [Fact]
        public async System.Threading.Tasks.Task TreeBecomesNestedXmlAndIsWrittenToAFile()
        {
            // The arguments are table, element name, root name, then the name, id and parent
            // columns; row 1 has no parent, so it is the top node and holds rows 2 and 4.
            string xml = XmlGenerator.Instance.GetFullXml("export_item", "node", "tree", "name", "id", "parent_id");
            XElement root = XDocument.Parse(xml).Root;
            Assert.Equal(new[] { "2", "4" }, root.Element("node").Elements("node").Select(node => (string)node.Attribute("id")));
            // Row 3 nests under row 2, and its name survives intact as an attribute value.
            Assert.Equal("c<d", (string)root.Descendants("node").Single(node => (string)node.Attribute("id") == "3").Attribute("name"));

            string file = Path.GetTempFileName();
            TreeRefresher.Instance.RefreshTreeGenerateFile(file, "export_item", "node", "tree", "name", "id", "parent_id");
            Assert.Equal(xml, File.ReadAllText(file));

            // A refresh that cannot be done tells its caller.
            var missing = System.Threading.Tasks.Task.Run(() => TreeRefresher.Instance.RefreshTreeGenerateFile(file, "no_such_table", "node", "tree", "name", "id", "parent_id"));
            // A 30 second delay bounds the run, so a hang fails the test instead of blocking it;
            // the task must have ended faulted.
            Assert.True(await System.Threading.Tasks.Task.WhenAny(missing, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30))) == missing && missing.IsFaulted);
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so this count starts at 0 and counts only
        /// squares that were really computed.
        /// </summary>
        private int calls;

        private int CountedSquare(int value)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            // The cache is keyed by method and arguments; on a hit the stored square is returned
            // and calls is left unchanged.
            if (MethodCacher.Instance.GetCachedValueFromSession(method, out int cached, value))
                return cached;
            calls++;
            // Storing returns the stored value, so the computed square is also the result.
            return MethodCacher.Instance.PutCachedValueInSession(method, value * value, value);
        }

        [Fact]
        public void CachedResultsAreKeptPerArgumentsUntilReset()
        {
            MethodCacher.Instance.EnableCache = true;
            // 3 is computed, the second 3 comes from the cache and 4 is computed, giving two
            // calls.
            Assert.Equal(new[] { 9, 9, 16 }, new[] { CountedSquare(3), CountedSquare(3), CountedSquare(4) });
            Assert.Equal(2, calls);
            // Resetting the entry for argument 3 alone makes the next call recompute it, which
            // raises calls to 3.
            MethodCacher.Instance.ResetCachedValueFromSession(typeof(ExportTests).GetMethod("CountedSquare", BindingFlags.NonPublic | BindingFlags.Instance), 3);
            CountedSquare(3);
            Assert.Equal(3, calls);
            MethodCacher.Instance.EnableCache = false;
        }

        [Fact]
        public void SynchronizerMergesTheSourceTablesOfAPass()
        {
            TestDatabase.DropTables("sync_item");
            SetUtility.Instance.SetData("create table sync_item (id int not null primary key, name varchar(20))");
            SetUtility.Instance.SetData("insert into sync_item values (1, 'old')");
            string readFile = null;
            Exception failed = null;
            var synchronizer = new DatabaseSynchronizer();
            // The source read is replaced. It takes the file name and a DataSet whose first table
            // has the target's columns, and it returns a copy of that layout with row 1 changed
            // and row 2 new.
            synchronizer.ReadDataFromSourceDatabase = (file, columns, caller) =>
            {
                readFile = file;
                DataTable source = columns.Tables[0].Clone();
                source.Rows.Add(1, "new");
                source.Rows.Add(2, "added");
                return source;
            };
            // DoWork runs on a background thread, which does not keep the process open, and any
            // exception it throws is kept for the assertion.
            new Thread(() => { try { synchronizer.DoWork(0); } catch (Exception e) { failed = e; } }) { IsBackground = true }.Start();

            // Polls up to 100 times at 100 ms until a failure is seen or both rows differ from
            // 'old'.
            for (int wait = 0; wait < 100 && failed == null && ScalarUtility.Instance.GetScalar<int>("select count(*) from sync_item where name <> 'old'") < 2; wait++)
                Thread.Sleep(100);
            Assert.Null(failed);
            // The file name handed to the source read is the table name plus ".DB".
            Assert.Equal("sync_item.DB", readFile);
            Assert.Equal(new[] { "new", "added" }, DataTableUtility.Instance.GetDataTableFromSelect("select name from sync_item order by id").Rows.Cast<DataRow>().Select(row => row[0]));
        }

        [Flags]
        private enum Access { None = 0, Read = 1, Write = 2 }

        [Fact]
        public void ConvertersGiveTheTypeAndNameAsked()
        {
            Assert.Equal(42, StringToObjectConverter.Instance.StringToObjctInCorrectType("42", typeof(int), out bool error));
            Assert.False(error);
            StringToObjectConverter.Instance.StringToObjctInCorrectType("x", typeof(int), out error);
            Assert.True(error);
            Assert.True(GuidParser.Instance.TryParse("0f8fad5b-d9cb-469f-a165-70867728950e", out Guid guid));
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), guid);
            Assert.False(GuidParser.Instance.TryParse("no guid", out guid));
            // Combined flags are listed with the higher member first.
            Assert.Equal("Write|Read", EnumTypeToString.Instance.DoIt(Access.Read | Access.Write));
            Assert.Equal("Access.Write", EnumTypeToString.Instance.DoIt("Access.", Access.Write));
            Assert.EndsWith("Access.Read", EnumTypeToString.Instance.DoItFull(Access.Read));
            // The members come back as their values, here 0, 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, EnumTypeToString.Instance.ListEnumMembers(typeof(Access)));
        }
    }
}
