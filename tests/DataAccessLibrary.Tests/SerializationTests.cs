/*
 * Tests that objects are written into prefixed database tables and read back by id, that
 * table-creation text is built for a type, and that string collection tables are set up once. The
 * constructor points the library at the test database, then drops every table whose name starts
 * with one of the serializer's prefixes, so each test starts with empty tables and ids from 1. The
 * serialization test runs in order: each later assertion depends on the rows and ids left by the
 * earlier writes in the same method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Utility.Database.Serialization;
using Xunit;

namespace DataAccessLibrary.Tests
{
    /// <summary>
    /// Small nested class whose Next field lets one object hold a chain of others of its own type.
    /// </summary>
    public class SerialPart
    {
        public string Label;
        public int Size;
        public int N;
        public SerialPart Next;
    }

    public enum SerialKind { Plain, Fancy }

    /// <summary>
    /// Holds one field of each kind the serializer handles: scalars, an enum, a nullable int,
    /// lists, dictionaries, a nested object and a list of nested objects.
    /// </summary>
    public class SerialThing
    {
        public int Number;
        public string Text;
        public DateTime When;
        public bool Done;
        public SerialKind Kind;
        /// <summary>
        /// The collections are created here, so the tests can use AddRange and
        /// collection-initializer syntax such as Tags = { "c" }, which need an existing instance.
        /// </summary>
        public List<string> Tags = new List<string>();
        public Dictionary<string, int> Scores = new Dictionary<string, int>();
        public SerialPart Part;
        public List<SerialPart> Spares = new List<SerialPart>();
        public int? Rank;
        public Dictionary<string, string> Notes = new Dictionary<string, string>();
    }

    public class SerializationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public SerializationTests()
        {
            // Must come first, since the drops below go through the connection set up here.
            TestDatabase.Use();
            // Serialization ids start at 1 in every call, so earlier runs' tables are dropped.
            foreach (var table in SqlExportOrderDiscoverer.Instance.GetPatchedTableNamesInRightOrderForDrop())
                if (new[] { "Ser_", "Lis_", "Dic_", "Str_", "Int_" }.Any(prefix => table.Item1.StartsWith("[dbo].[" + prefix)))
                    SetUtility.Instance.SetData("drop table " + table.Item1);
            // Runs after the drops, so the test starts from a cleared SchemaUtility.
            SchemaUtility.Instance.Clear();
        }

        [Fact]
        public void ObjectsAreSerializedIntoTablesAndReadBackEqual()
        {
            // Text holds a single quote, so a value that is not escaped would break the insert.
            // Part heads a chain p, q, r three objects deep.
            var thing = new SerialThing { Number = 7, Rank = 5, Notes = { { "b", "x" } }, Text = "it's", When = new DateTime(2026, 1, 2, 15, 4, 5), Done = true, Kind = SerialKind.Fancy, Part = new SerialPart { Label = "p", Size = 3, Next = new SerialPart { Label = "q", Next = new SerialPart { Label = "r" } } } };
            thing.Tags.AddRange(new[] { "a", "b" });
            thing.Spares.AddRange(new[] { new SerialPart { Label = "s1" }, new SerialPart { Label = "s2" }, new SerialPart { Label = "s3" } });
            thing.Scores["x"] = 1;
            thing.Scores["y"] = 2;

            // The out parameter gives the root table name, which deserialization needs later along
            // with the returned id.
            int id = ClassSerializer.Instance.SerializeToDatabase(thing, "thing", out string table);
            // Exactly one root row carries the returned id.
            Assert.Equal(1, ScalarUtility.Instance.GetScalar<int>("select count(*) from " + table + " where Ser_Id = {0}", id));
            // The two tags become two rows in the list table.
            Assert.Equal(2, ScalarUtility.Instance.GetScalar<int>("select count(*) from Lis_List1TagsList1"));

            // Reading back needs the id, the type to build and the table it was written to.
            var read = (SerialThing)ClassSerializer.Instance.DeserializeFromDatabase(id, typeof(SerialThing), table);
            Assert.Equal(new object[] { 7, "it's", thing.When, true, SerialKind.Fancy }, new object[] { read.Number, read.Text, read.When, read.Done, read.Kind });
            Assert.Equal(thing.Tags, read.Tags);
            Assert.Equal(thing.Scores, read.Scores);
            Assert.Equal(new object[] { 5, "x" }, new object[] { read.Rank, read.Notes["b"] });
            Assert.Equal(new object[] { "p", 3, "q", "r" }, new object[] { read.Part.Label, read.Part.Size, read.Part.Next.Label, read.Part.Next.Next.Label });
            // Objects of one type stored in one call get the ids 1, 2, 3.
            Assert.Equal(new[] { "s1 1", "s2 2", "s3 3" }, DataTableUtility.Instance.GetDataTableFromSelect("select Ser_LabelString, Ser_Id from Ser_SerialPartValue")
                .Rows.Cast<System.Data.DataRow>().Select(row => row[0] + " " + row[1]).OrderBy(label => label));


            // A second object goes into the same tables under an id of its own; a nested reference
            // that is null is stored as NULL and read back as null.
            var other = new SerialThing { Number = 8, Text = "second", Tags = { "c" }, Scores = { { "z", 3 } }, Spares = { new SerialPart { Label = "s4", Next = new SerialPart { Label = "q2", Next = new SerialPart { Label = "r2" } } } } };
            // Same type and object name, so it must land in the same root table.
            int otherId = ClassSerializer.Instance.SerializeToDatabase(other, "thing", out string otherTable);
            Assert.Equal(table, otherTable);
            Assert.NotEqual(id, otherId);
            read = (SerialThing)ClassSerializer.Instance.DeserializeFromDatabase(otherId, typeof(SerialThing), table);
            // Part was never set, so it must come back null and not as an empty object.
            Assert.Equal(new object[] { 8, "second", null }, new object[] { read.Number, read.Text, read.Part });
            Assert.Equal(other.Tags, read.Tags);
            Assert.Equal(other.Scores, read.Scores);
            // The chain hangs under a list item here, not under Part, and must still come back
            // three deep.
            Assert.Equal(new[] { "s4", "q2", "r2" }, new[] { read.Spares[0].Label, read.Spares[0].Next.Label, read.Spares[0].Next.Next.Label });
            // Ids go on from the stored ones, also along a chain whose ids are taken before its rows are written.
            Assert.Equal(new[] { 4, 3, 4 }, new[] { "Value where Ser_LabelString = 's4'", "NextSerialPart where Ser_LabelString = 'q2'", "NextSerialPart where Ser_LabelString = 'r2'" }
                .Select(part => ScalarUtility.Instance.GetScalar<int>("select Ser_Id from Ser_SerialPart" + part)));
            // Reading the first object again after the second write still gives its own tags, so
            // the second write did not overwrite or mix in rows.
            Assert.Equal(thing.Tags, ((SerialThing)ClassSerializer.Instance.DeserializeFromDatabase(id, typeof(SerialThing), table)).Tags);

            // Empty lists stored after lists with items read back empty, and later lists go on after them.
            foreach (var next in new[] { new SerialThing { Number = 9 }, new SerialThing { Number = 10, Spares = { new SerialPart { Label = "s5" } } } })
            {
                // Writes and then reads straight back with the returned id. Number 9 has empty
                // lists, and Number 10 follows it with one spare.
                read = (SerialThing)ClassSerializer.Instance.DeserializeFromDatabase(ClassSerializer.Instance.SerializeToDatabase(next, "thing", out _), typeof(SerialThing), table);
                // Compares the number, the tag count and the joined spare labels, so for Number 10
                // the result must be exactly "s5".
                Assert.Equal(new object[] { next.Number, next.Tags.Count, string.Join(",", next.Spares.Select(part => part.Label)) }, new object[] { read.Number, read.Tags.Count, string.Join(",", read.Spares.Select(part => part.Label)) });
            }
            // A dictionary whose first value is null is written too.
            ClassSerializer.Instance.SerializeToDatabase(new SerialThing { Number = 11, Notes = { { "a", null }, { "c", "y" } } }, "thing", out _);
            // The write with a null first value still adds exactly one root row.
            Assert.Equal(1, ScalarUtility.Instance.GetScalar<int>("select count(*) from " + table + " where Ser_NumberInt32 = 11"));
        }

        [Fact]
        public void CreateTableTextIsBuiltForAType()
        {
            // With the recursion flag false, only the type's own columns are expected.
            string ddl = ClassSerializer.Instance.BuildCreateTable(typeof(SerialPart), "part", new List<string>(), false, null, "Ser_SerialPartpart");
            // The table name passed in is used as it stands.
            Assert.Contains("CREATE TABLE Ser_SerialPartpart", ddl);
            // Column names join the prefix, the field name and the CLR type name, so Label of type
            // String becomes Ser_LabelString.
            Assert.Contains("[Ser_LabelString] varchar", ddl);
            Assert.Contains("[Ser_SizeInt32] int", ddl);
            // N is checked too, so a one-letter field name still gets its own column.
            Assert.Contains("[Ser_NInt32] int", ddl);

            // A list's item table is built and referred to under the name the list gives it.
            Type itemType = typeof(SerialPart);
            // Starts empty, and the call appends its DDL through the ref parameter.
            string listDdl = "";
            ClassSerializer.Instance.CollectionTable(ref itemType, "spares", new List<string>(), ref listDdl, typeof(List<SerialPart>), "Lis_", "Ser_",
                new[] { new TableField { FieldName = "Lis_Id" }, new TableField { FieldName = "Lis_SparesId" } }, out _);
            // The item table takes the name "spares" given here, not one built from the item type
            // name.
            Assert.Contains("CREATE TABLE Ser_spares", listDdl);
            Assert.Contains("REFERENCES Ser_spares(Ser_Id)", listDdl);

            // With recursion a nested class gets its own table, which the column refers to; lists
            // and dictionaries are no nested tables here. A short object name is taken too.
            ddl = ClassSerializer.Instance.BuildCreateTable(typeof(SerialThing), "kid", new List<string>(), true, null, "Ser_SerialThingkid");
            Assert.DoesNotContain("_items", ddl);
            // The DDL holds several statements, so it is split on semicolons and each non-blank
            // one is run on its own.
            foreach (string statement in ddl.Split(';').Where(statement => statement.Trim() != ""))
                SetUtility.Instance.SetData(statement);
            // The constraint on Ser_SerialThingkid points at Ser_SerialPartkid, so the nested
            // table name joins the type name and the short object name.
            Assert.Equal("Ser_SerialPartkid", ScalarUtility.Instance.GetScalar<string>("select u.TABLE_NAME from INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS r join INFORMATION_SCHEMA.TABLE_CONSTRAINTS t on t.CONSTRAINT_NAME = r.CONSTRAINT_NAME join INFORMATION_SCHEMA.TABLE_CONSTRAINTS u on u.CONSTRAINT_NAME = r.UNIQUE_CONSTRAINT_NAME where t.TABLE_NAME = 'Ser_SerialThingkid'"));
        }

        [Fact]
        public void StringCollectionTablesAreSetUpOnceWithTheirKeys()
        {
            // Drops the owner table if it exists, so the create below works on a rerun.
            TestDatabase.DropTables("Own_Owner");
            SetUtility.Instance.SetData("create table Own_Owner (Own_Id int not null primary key)");
            // Owner row 1 has to exist, since the strings below are stored under id 1 and Str_Id
            // references Own_Id.
            SetUtility.Instance.SetData("insert into Own_Owner values (1)");
            // This list is shared by the first two calls, so the second call sees the tables the
            // first one set up.
            var types = new List<string>();
            // Returns true when it set up the tables and false when the list shows they are
            // already set up.
            Assert.True(CollectionHelper.Instance.EnsureStringCollection(types, "Str_Names", "Own_Owner", "System.String", "Owner"));
            Assert.False(CollectionHelper.Instance.EnsureStringCollection(types, "Str_Names", "Own_Owner", "System.String", "Owner"));
            // A fresh memory finds the tables there; strings go in at the next position of their id.
            Assert.True(CollectionHelper.Instance.EnsureStringCollection(new List<string>(), "Str_Names", "Own_Owner", "System.String", "Owner"));
            // Contains a single quote, so the insert must escape it.
            CollectionHelper.Instance.SerializeString(1, "O'Neil", types, "Str_Names", "Own_Owner", "System.String", "Owner");
            CollectionHelper.Instance.SerializeString(1, "Ann", types, "Str_Names", "Own_Owner", "System.String", "Owner");
            // Ordering by Str_Num gives insertion order: "O'Neil" went in first, then "Ann".
            Assert.Equal(new[] { "O'Neil", "Ann" }, DataTableUtility.Instance.GetDataTableFromSelect("select Str_Value from Str_Names where Str_Id = 1 order by Str_Num").Rows.Cast<System.Data.DataRow>().Select(row => row[0]));
            // Three setup calls still leave exactly one primary key on the table.
            Assert.Equal(1, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where TABLE_NAME = 'Str_Names' and CONSTRAINT_TYPE = 'PRIMARY KEY'"));
            // The foreign key is kept in ObjectSerializer's list as ALTER TABLE text from Str_Id
            // to Own_Id.
            Assert.Contains(ObjectSerializer.Instance.ForeignKeyConstraints, fk => fk.StartsWith("ALTER TABLE Str_Names ") && fk.EndsWith("FOREIGN KEY (Str_Id) REFERENCES Own_Owner(Own_Id)"));
            // The string table takes only the name passed in, and no table named Str_Strings is
            // created.
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'Str_Strings'"));
        }
    }
}
