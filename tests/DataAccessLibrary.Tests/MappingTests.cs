/*
 * Tests the object-to-table mapper. MergeTableFromObject reads a type graph, builds CREATE and
 * ALTER statements with keys and link tables, stores object instances and reads them back by key.
 * ImportExportUtility and DeleteFromTablesUtility use the same mappings to import, delete and
 * drop. The Shop classes are the graphs under test: a customer with a nested address and an order
 * array, an invoice whose array is routed by a class-level foreign key attribute, and types picked
 * for the prefix, name-collision and reference-cycle cases. Each test starts from dropped tables
 * and a cleared schema cache, so it builds its own tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.FromXml;
using DataAccessLibrary.Database.FromXml.Utility;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Models.Attributes;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class ShopAddress
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    public class ShopOrder
    {
        public string Product { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public bool Paid { get; set; }
    }

    /// <summary>
    /// Address becomes a referenced row, and Orders is stored through the link table ShopOrderList.
    /// </summary>
    public class ShopCustomer
    {
        public string Name { get; set; }
        public ShopAddress Address { get; set; }
        public ShopOrder[] Orders { get; set; }
    }

    /// <summary>
    /// The attribute names ShopInvoiceLines as the link table for the Lines array of ShopInvoice,
    /// keyed by ShopInvoice_ID on both sides.
    /// </summary>
    [ForeignKey("ShopInvoiceLines", "ShopInvoice_ID", typeof(ShopOrder[]), "ShopInvoice_ID", null, null, TypeHavingArray = typeof(ShopInvoice), ArrayTypePropertyName = "Lines")]
    public class ShopInvoice
    {
        public string Number { get; set; }
        public ShopOrder[] Lines { get; set; }
    }

    /// <summary>
    /// The type name is short enough to serve as its own table prefix.
    /// </summary>
    public class Pen
    {
        public string Label { get; set; }
    }

    /// <summary>
    /// The three properties differ only in case, so their column names collide.
    /// </summary>
    public class ShopLabel
    {
        public string Code { get; set; }
        public string CODE { get; set; }
        public string code { get; set; }
    }

    /// <summary>
    /// ShopLoopA and ShopLoopB refer to each other, which forms a cycle for table ordering.
    /// </summary>
    public class ShopLoopA
    {
        public string Name { get; set; }
        public ShopLoopB Other { get; set; }
    }

    public class ShopLoopB
    {
        public ShopLoopA Back { get; set; }
    }

    public class MappingTests
    {
        /// <summary>
        /// Every table these tests create; ShopInvoiceLines is listed ahead of ShopInvoice, whose
        /// key its foreign key references.
        /// </summary>
        private static readonly string[] Tables = { "ShopInvoiceLines", "ShopInvoice", "ShopOrderList", "ShopCustomer", "ShopOrder", "ShopAddress" };

        public MappingTests()
        {
            TestDatabase.Use();
            TestDatabase.DropTables(Tables);
            // Dropped behind the library's back, so its schema cache is cleared.
            SchemaUtility.Instance.Clear();
            DbSchema.Instance.TablesInDatabase = null;
        }

        /// <summary>
        /// The second order leaves Price and Paid at their defaults, which read back as 0.00 and
        /// False.
        /// </summary>
        private static ShopCustomer Ann()
        {
            return new ShopCustomer
            {
                Name = "Ann",
                Address = new ShopAddress { Street = "Main 1", City = "Rome" },
                Orders = new[] { new ShopOrder { Product = "pen", Quantity = 2, Price = 1.5m, Paid = true }, new ShopOrder { Product = "ink", Quantity = 1 } }
            };
        }

        private static int Count(string table)
        {
            // The table names passed here come only from the test's own literals.
            return ScalarUtility.Instance.GetScalar<int>("select count(*) from " + table);
        }

        [Fact]
        public async System.Threading.Tasks.Task TablesKeysAndLinkTablesAreBuiltFromTheTypeGraph()
        {
            var merge = new MergeTableFromObject { UseProperties = true };
            bool raised = false;
            // The handler is raised with the mapper's own TableMappings; without CreateImmediatly
            // the statements are only returned, which the zero count below confirms.
            string sql = merge.BuildStatementsForDatabase((sender, e) => raised = e.Mappings == merge.TableMappings, typeof(ShopInvoice), true);
            Assert.True(raised);
            // Strings default to varchar(25) NULL, and an int key named after the type is added.
            Assert.Contains("CREATE TABLE ShopInvoice\n(\n [ShopInvoice_ID] int NOT NULL, \n [Number] varchar(25) NULL\n)", sql);
            Assert.Contains("ALTER TABLE ShopInvoiceLines ADD CONSTRAINT FK_ShopInvoiceLinesShopInvoice_IDShopInvoiceShopInvoice_ID FOREIGN KEY (ShopInvoice_ID) REFERENCES ShopInvoice(ShopInvoice_ID)", sql);
            // The link class is compiled at run time; the mapper reads the table name it carries.
            Assert.Equal("ShopInvoiceLines", merge.TableMappings["ShopOrderList"].TableName);
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'ShopInvoice'"));

            merge = new MergeTableFromObject { UseProperties = true, CreateImmediatly = true };
            // CreateImmediatly runs the statements, so the tables now exist and the link table
            // starts empty.
            merge.BuildStatementsForDatabase(null, typeof(ShopInvoice), true);
            Assert.Equal(0, Count("ShopInvoiceLines"));

            // The array that the class-level attribute names is stored through its link table.
            var invoice = new ShopInvoice { Number = "A1", Lines = new[] { new ShopOrder { Product = "pen", Quantity = 2 }, new ShopOrder { Product = "ink", Quantity = 1 } } };
            // Storing the invoice writes one link row per line and returns its key values;
            // keys[0].Item2 is then used to read the invoice back.
            List<WritableTuplet<string, object>> keys = merge.ProcessTableGivenNames(invoice, typeof(ShopInvoice), false);
            Assert.Equal(2, Count("ShopInvoiceLines"));
            var read = (ShopInvoice)merge.CreateAndValorizeTargetObject(merge, typeof(ShopInvoice), "ShopInvoice",
                new[] { WritableTuplet<string, Type>.Create("ShopInvoice_ID", typeof(int)) }, keys[0].Item2);
            // The lines come back in the order they were stored.
            Assert.Equal(new[] { "pen 2", "ink 1" }, read.Lines.Select(order => order.Product + " " + order.Quantity));

            // Prefixes: tables that share one get numbered ones, and a short type name is a prefix itself.
            Assert.Contains("CREATE TABLE Sh0_", new MergeTableFromObject { UseProperties = true, UsePrefix = true }.BuildStatementsForDatabase(null, typeof(ShopCustomer), true));
            Assert.Contains("CREATE TABLE Pen_Pen", new MergeTableFromObject { UseProperties = true, UsePrefix = true }.BuildStatementsForDatabase(null, typeof(Pen), true));
            // A name that collides keeps its whole base and one duplicate suffix.
            Assert.Contains("[code_Dup] varchar", new MergeTableFromObject { UseProperties = true }.BuildStatementsForDatabase(null, typeof(ShopLabel), true));

            // Types that refer to each other are put in export order too, and so are they with a merge object of the script's own.
            var ordered = System.Threading.Tasks.Task.Run(() =>
            {
                // The first script gets a merge object that has already built its mappings; the
                // second passes null so the script makes its own.
                var loops = new MergeTableFromObject { UseProperties = true };
                loops.BuildStatementsForDatabase(null, typeof(ShopLoopA), false);
                SqlCommandCreator.Instance.GenerateAndExecuteScript(WhatToDo.DoSetData, typeof(ShopLoopA), true, null, "delete from", null, loops, null, out TableMapping first, new List<string>());
                SqlCommandCreator.Instance.GenerateAndExecuteScript(WhatToDo.DoSetData, typeof(ShopLoopA), true, null, "delete from", null, null, null, out TableMapping own, new List<string>());
                return first.TableName + " " + own.TableName;
            });
            // Both scripts name ShopLoopA as their first mapping, and the 30 second bound fails
            // the test if the cycle keeps the ordering from finishing.
            Assert.Equal("ShopLoopA ShopLoopA", await ordered.WaitAsync(TimeSpan.FromSeconds(30)));

            // A table that is there keeps its key column, even one named just ID.
            SetUtility.Instance.SetData("create table ShopAddress (ID int not null primary key, Street varchar(25), City varchar(25))");
            // The table was made outside the mapper, so both schema caches are cleared for the
            // mapper to see it.
            SchemaUtility.Instance.Clear();
            DbSchema.Instance.TablesInDatabase = null;
            merge = new MergeTableFromObject { UseProperties = true };
            merge.BuildStatementsForDatabase(null, typeof(ShopAddress), false);
            // The primary key property maps to the existing ID column rather than a generated
            // ShopAddress_ID.
            Assert.Equal("ID", merge.TableMappings["ShopAddress"].FindFieldNameByPropertyName(merge.TableMappings["ShopAddress"].PrimaryKeyPropertyName));
        }

        [Fact]
        public void ObjectGraphsAreStoredOnceAndReadBack()
        {
            var merge = new MergeTableFromObject { UseProperties = true, CreateImmediatly = true };
            merge.BuildStatementsForDatabase(null, typeof(ShopCustomer), true);
            List<WritableTuplet<string, object>> keys = merge.ProcessTableGivenNames(Ann(), typeof(ShopCustomer), false);
            // The first customer gets key 1, in a column named ShopCustomer_ID.
            Assert.Equal(new object[] { "ShopCustomer_ID", 1 }, new[] { keys[0].Item1, keys[0].Item2 });
            merge.ProcessTableGivenNames(new ShopCustomer { Name = "Bob" }, typeof(ShopCustomer), false);
            // Storing an equal Ann graph again adds no rows: the counts below are two customers,
            // two orders, one address and two links, from Ann and Bob alone.
            merge.ProcessTableGivenNames(Ann(), typeof(ShopCustomer), false);
            Assert.Equal(new[] { 2, 2, 1, 2 }, new[] { "ShopCustomer", "ShopOrder", "ShopAddress", "ShopOrderList" }.Select(Count));
            // Bob, stored second, holds the highest key, 2.
            Assert.Equal(2, ScalarUtility.Instance.GetScalar<int>("select max(ShopCustomer_ID) from ShopCustomer"));
            // An address is deletable while no customer refers to it.
            SetUtility.Instance.SetData("insert into ShopAddress values (2, 'Side 2', 'Pisa')");
            // The result is a condition with a {0} slot for the address key; address 1 is
            // referenced by Ann and yields 0, while the new address 2 yields 1.
            string deletable = merge.CreateIfDeletableWhere(merge.TableMappings, "ShopAddress", null);
            Assert.Equal(new[] { 0, 1 }, new[] { 1, 2 }.Select(address => ScalarUtility.Instance.GetScalar<int>("select case when " + string.Format(deletable, address) + " then 1 else 0 end")));

            var read = (ShopCustomer)merge.CreateAndValorizeTargetObject(merge, typeof(ShopCustomer), "ShopCustomer",
                new[] { WritableTuplet<string, Type>.Create("ShopCustomer_ID", typeof(int)) }, keys[0].Item2);
            Assert.Equal("Ann", read.Name);
            Assert.Equal(new[] { "Main 1", "Rome" }, new[] { read.Address.Street, read.Address.City });
            // Prices come back with two decimals, so 1.5 shows as 1.50.
            Assert.Equal(new[] { "pen 2 1.50 True", "ink 1 0.00 False" }, read.Orders.Select(order => order.Product + " " + order.Quantity + " " + order.Price.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + order.Paid));

            // Longer strings grow the column to the next step of 25 above their length.
            foreach (string name in new[] { new string('n', 60), "a reading lamp with a long brass arm, 40" })
            {
                // Each name is stored as a new customer and read back whole, so the column has to
                // grow for it.
                keys = merge.ProcessTableGivenNames(new ShopCustomer { Name = name }, typeof(ShopCustomer), false);
                Assert.Equal(name, ((ShopCustomer)merge.CreateAndValorizeTargetObject(merge, typeof(ShopCustomer), "ShopCustomer",
                    new[] { WritableTuplet<string, Type>.Create("ShopCustomer_ID", typeof(int)) }, keys[0].Item2)).Name);
            }
            // The 60-character name pushes the column to 75, the next step of 25 above 60; the
            // 40-character name then fits, so the column stays at 75.
            Assert.Equal(75, ScalarUtility.Instance.GetScalar<int>("select CHARACTER_MAXIMUM_LENGTH from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ShopCustomer' and COLUMN_NAME = 'Name'"));
        }

        [Fact]
        public void MappedTablesAreCreatedImportedEmptiedAndDropped()
        {
            ImportExportUtility utility = ImportExportUtility.Instance;
            var noPrefixes = new List<string>();
            // CreateTables makes the mapped tables and returns their key columns, here just one
            // for ShopCustomer.
            WritableTuplet<string, Type>[] keys = utility.CreateTables(null, typeof(ShopCustomer), WhatToDo.DoSetData, null, noPrefixes, null, false, true);
            Assert.Equal("ShopCustomer_ID", keys.Single().Item1);
            Assert.Equal(keys.Single().Item1, utility.GetTablePrimaryKeys("ShopCustomer").Single().Item1);

            // Ann is serialized so that the import reads the same graph from XML.
            string file = Path.Combine(Path.GetTempPath(), "customer.xml");
            using (var writer = File.CreateText(file))
                new XmlSerializer(typeof(ShopCustomer)).Serialize(writer, Ann());
            // The import delegate deserializes the file; the call returns false here and hands
            // back the stored key, 1.
            Assert.False(utility.CreateTablesAndImport(file, typeof(ShopCustomer),
                (fileName, type, merge) => { using (var reader = File.OpenText(fileName)) return new XmlSerializer(type).Deserialize(reader); },
                noPrefixes, false, true, out List<WritableTuplet<string, object>> imported));
            Assert.Equal(1, imported.Single().Item2);
            Assert.Equal(2, Count("ShopOrderList"));

            // The deletes and drops walk the mappings of a merge object that has built them; the
            // key values asked for stay on its mappings.
            Func<MergeTableFromObject> mapped = () =>
            {
                // Each call makes a fresh merge object and builds its mappings without creating
                // tables, because the deletes and drops walk those mappings.
                MergeTableFromObject merge = utility.CreateMergeTableFromObject(noPrefixes, false, true, true);
                merge.BuildStatementsForDatabase(null, typeof(ShopCustomer), false);
                return merge;
            };
            // Every customer asked for goes with its rows.
            utility.CreateTablesAndImport(file, typeof(ShopCustomer), (fileName, type, merge) => new ShopCustomer { Name = "Cid", Orders = new[] { new ShopOrder { Product = "cap", Quantity = 3 } } },
                noPrefixes, false, true, out imported);
            // The key delegate asks for customers 1 and 2 at once; Ann and Cid go together with
            // their orders and link rows, leaving all three tables empty.
            DeleteFromTablesUtility.Instance.DeleteFromTablesAskingPrimaryKeyValues(null, typeof(ShopCustomer), false, WhatToDo.DoSetData, null, true, mapped(),
                table => new[] { WritableTuplet<string, object>.Create("ShopCustomer_ID", (object)1), WritableTuplet<string, object>.Create("ShopCustomer_ID", (object)2) });
            Assert.Equal(new[] { 0, 0, 0 }, new[] { Count("ShopCustomer"), Count("ShopOrderList"), Count("ShopOrder") });

            // Ann alone is imported again before DeleteFromTables clears the customer and link
            // tables.
            utility.CreateTablesAndImport(file, typeof(ShopCustomer), (fileName, type, merge) => Ann(), noPrefixes, false, true, out imported);
            utility.DeleteFromTables(null, typeof(ShopCustomer), WhatToDo.DoSetData, null, mapped(), noPrefixes, null);
            Assert.Equal(new[] { 0, 0 }, new[] { Count("ShopCustomer"), Count("ShopOrderList") });
            utility.DropTables(null, typeof(ShopCustomer), WhatToDo.DoSetData, mapped(), noPrefixes, null);
            // Tables whose names end in BAK are left out of the count.
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME like 'Shop%' and TABLE_NAME not like '%BAK'"));

            string script = Path.Combine(Path.GetTempPath(), "create_user.sql");
            // With CreateScript the statements go to the script file, which holds the create
            // database line.
            utility.CreateUser(script, WhatToDo.CreateScript, "dal_scripted", "user", "secret");
            Assert.Contains("create database dal_scripted", File.ReadAllText(script));
        }
    }
}
