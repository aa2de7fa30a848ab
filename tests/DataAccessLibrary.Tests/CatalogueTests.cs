/*
 * Integration tests on a small shop schema in a database of their own. They check the foreign-key
 * order of tables, the dumping and reloading of rows as INSERT scripts, and the running of a
 * command on every table. The constructor points the library's connection string at that database
 * and creates and fills the tables, so each test starts from the same rows. Rows renders all four
 * tables as text, so a test can compare the data before and after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.DatabaseHelpers;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Model.Base.Tuples;
using Xunit;

namespace DataAccessLibrary.Tests
{
    /// <summary>
    /// A shop database of its own: customer &lt;- orders &lt;- order_line, and employee, which
    /// references itself.
    /// </summary>
    public class CatalogueTests
    {
        public CatalogueTests()
        {
            TestDatabase.Use();
            ImportExportUtility.Instance.CreateUser(null, WhatToDo.DoSetData, "dal_shop", "user", "secret");
            // The shared connection string is reused with its database name replaced, so every
            // later library call goes to dal_shop.
            ConnectionStringInitializer.Instance.InitializeConnectionString(TestDatabase.ConnectionString.Replace("dal_test", "dal_shop"), "System.Data.SqlClient");
            // A name with a doubled quote and an order with a null date must survive a dump and
            // reload. employee refers to itself, so it has no fixed place in a foreign-key order.
            foreach (string sql in new[]
            {
                "create table customer (id int not null primary key, name varchar(30))",
                "create table orders (id int not null primary key, customer_id int references customer(id), placed datetime)",
                "create table order_line (id int not null primary key, order_id int references orders(id), amount decimal(9,2))",
                "create table employee (id int not null primary key, manager_id int references employee(id))",
                "insert into customer values (1, 'Ann'), (2, 'O''Brien')",
                "insert into orders values (10, 1, '2026-01-02 15:30:00'), (11, 2, null)",
                "insert into order_line values (100, 10, 9.5), (101, 10, 1.25), (102, 11, 3)",
                "insert into employee values (1, null), (2, 1)",
            })
            {
                SetUtility.Instance.SetData(sql);
            }
        }

        private static string[] Names(WritableTuplet<string, string[]>[] tables)
        {
            return tables.Select(table => table.Item1).ToArray();
        }

        private static string Rows()
        {
            // Each table is ordered by id and joined with ';', so equal strings mean equal rows in
            // the same order.
            return string.Concat(new[] { "customer", "orders", "order_line", "employee" }.Select(table =>
                DatabaseDumper.Instance.DumpTable(DataTableUtility.Instance.GetDataTableFromSelect("select * from " + table + " order by id"), ";")));
        }

        [Fact]
        public void TablesComeInForeignKeyOrderAndTheCatalogueAnswers()
        {
            SqlExportOrderDiscoverer discoverer = SqlExportOrderDiscoverer.Instance;
            string[] export = Names(discoverer.GetTablesInRightOrderForExport());
            // employee is filtered out because its self-reference gives it no fixed position; the
            // other three must come parent before child.
            Assert.Equal(new[] { "dbo.customer", "dbo.orders", "dbo.order_line" }, export.Where(name => name != "dbo.employee"));
            Assert.Contains("dbo.employee", export);
            // The drop order is the export order reversed, again without employee.
            Assert.Equal(export.Reverse().Where(name => name != "dbo.employee"), Names(discoverer.GetTablesInRightOrderForDrop()).Where(name => name != "dbo.employee"));
            // Patched names bracket schema and table, and Substring(4) strips "dbo.":
            // dbo.order_line becomes [dbo].[order_line].
            Assert.Equal(export.Select(name => "[dbo].[" + name.Substring(4) + "]"), Names(discoverer.GetPatchedTableNamesInRightOrderForExport()));
            Assert.Contains("[dbo].[order_line]", Names(discoverer.GetPatchedTableNamesInRightOrderForDrop()));
            // Every table's second item is just id, the primary key column of each of them.
            Assert.All(discoverer.GetTablesInRightOrderForExport(), table => Assert.Equal(new[] { "id" }, table.Item2));

            DataTable foreignKeys = discoverer.GetForeignKeys("dbo.order_line");
            // The single key of order_line reads as referenced table, local column, referenced
            // schema and referenced column.
            Assert.Equal(new object[] { "dbo.orders", "order_id", "dbo", "id" }, foreignKeys.Rows.Cast<DataRow>().Single().ItemArray);
            // The key is found from the referenced side and then resolved back to its column, its
            // owning table, and that table's name and schema.
            string foreignKey = discoverer.GetForeignKeysReferencingTable("dbo.orders").Single().Item1;
            Assert.Equal(new[] { "order_id" }, discoverer.GetConstraintColumnUsage(foreignKey));
            Assert.Equal("dbo.order_line", discoverer.GetTableHavingConstraint(foreignKey));
            Assert.Equal("order_line", discoverer.GetTableNameUsedByConstraint(foreignKey));
            Assert.Equal("dbo", discoverer.GetTableSchemaUsedByConstraint(foreignKey));

            // A key to a unique column of another table orders them too, also where that table
            // waits for a third.
            SetUtility.Instance.SetData("create table zone (id int not null primary key, code varchar(10) unique, base_id int)");
            SetUtility.Instance.SetData("create table area (id int not null primary key, zone_code varchar(10) references zone(code))");
            SetUtility.Instance.SetData("create table base (id int not null primary key)");
            SetUtility.Instance.SetData("alter table zone add constraint fk_zone_base foreign key (base_id) references base(id)");
            export = Names(discoverer.GetTablesInRightOrderForExport());
            // Only the order of zone and area is checked; where base lands is not asserted.
            Assert.True(Array.IndexOf(export, "dbo.zone") < Array.IndexOf(export, "dbo.area"));
        }

        [Fact]
        public void DumpedInsertsRefillTheEmptiedDatabase()
        {
            string before = Rows();
            string dump = DatabaseDumper.Instance.DumpDatabase("ConnectionString");
            // Inserts use bracketed column names, doubled quotes inside strings and a GO line
            // after each statement.
            Assert.Contains("INSERT INTO dbo.customer ([id], [name]) VALUES (2, 'O''Brien')\nGO\n", dump);

            // A delete for every table, children before parents, so no foreign key blocks the
            // emptying.
            string deletes = SqlCommandCreator.Instance.DoPrepareFileRunningCommandOnEveryTable("delete from", null, false, new TableMappingsType(null), new List<object>());
            SqlCommandCreator.Instance.GenerateAndExecuteScript(WhatToDo.DoSetData, null, null, null, deletes, null, null, null, out TableMapping mapping, null);
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from customer"));

            // Running the dump back must restore exactly the captured rows, including the quoted
            // name and the null date.
            BatchDataBaseUtility.Instance.ExecuteScriptStepByStep(WhatToDo.DoSetData, "", "", dump, null);
            Assert.Equal(before, Rows());
            // DumpTableContent ends each row with the separator and a newline; the expected text
            // is written with \r\n and turned into the platform's newline.
            Assert.Equal("1;Ann;\r\n2;O'Brien;\r\n".Replace("\r\n", Environment.NewLine), DatabaseDumper.Instance.DumpTableContent(DataTableUtility.Instance.GetDataTableFromSelect("select * from customer order by id"), ";"));
        }

        [Fact]
        public void CommandsRunOnEveryTableAndHelpersReadRows()
        {
            SqlCommandCreator creator = SqlCommandCreator.Instance;
            string file = Path.GetTempFileName();
            // The script is both returned and written to the temporary file.
            string deletes = creator.DoPrepareFileRunningCommandOnEveryTable("delete from", file, false, new TableMappingsType(null), new List<object>());
            Assert.Equal(deletes, File.ReadAllText(file));
            Assert.Contains("delete from [dbo].[order_line]\nGO\n", deletes);
            // Children come first: order_line, then orders, then customer, which is the reverse of
            // the export order.
            Assert.True(deletes.IndexOf("[order_line]") < deletes.IndexOf("[orders]") && deletes.IndexOf("[orders]") < deletes.IndexOf("[customer]"));

            Assert.Equal(new[] { "Ann", "O'Brien" }, creator.GetStringArrayFromSelect("select name from customer order by id", new object[0]));
            // {0} is filled with the argument 10, and the first row comes back as that order's id
            // and customer_id.
            Assert.Equal(new object[] { 10, 1 }, creator.GetFieldArrayFromSelect("select id, customer_id from orders where id = {0}", 10)[0]);
            // Finds the column of orders whose name contains "customer".
            Assert.Equal("customer_id", creator.GetColumnContainingName("orders", "customer"));
        }
    }
}
