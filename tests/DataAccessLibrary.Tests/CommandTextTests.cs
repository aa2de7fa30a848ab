/*
 * Exercises the row-level SQL builder against a real table. Each statement comes from
 * CommandTextBuilder with its parameters and is run through SetUtility or DataTableUtility, so the
 * database checks the text and parameters rather than a string comparison. The constructor
 * recreates cmd_item, and the single test then runs its steps in order on that table: insert,
 * update, select, a where-clause read, delete, then a name list and a column lookup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Model.Base.Tuples;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class CommandTextTests
    {
        public CommandTextTests()
        {
            TestDatabase.Use();
            TestDatabase.DropTables("cmd_item");
            SetUtility.Instance.SetData("create table cmd_item (id int not null primary key, name varchar(20), qty int)");
        }

        [Fact]
        public void RowStatementsInsertUpdateSelectAndDelete()
        {
            CommandTextBuilder builder = CommandTextBuilder.Instance;
            // Every column is flagged true in this map, while counters flags them all false; the
            // update call receives both maps.
            var shown = new Dictionary<string, bool> { { "id", true }, { "name", true }, { "qty", true } };
            var none = new Dictionary<string, string>();
            var counters = new Dictionary<string, bool> { { "id", false }, { "name", false }, { "qty", false } };
            var row = new Hashtable { { "id", 1 }, { "name", "first" }, { "qty", 2 } };
            // The parameter array is passed by ref, so it is reset to empty before each statement
            // to keep one statement's parameters out of the next.
            DbParameter[] parameters = new DbParameter[0];
            builder.GetSqlRowInsert("cmd_item", row, out string sql, ref parameters, none, none, shown, new bool[3]);
            Assert.Equal(1, SetUtility.Instance.SetDataWithDbParameters(sql, parameters));
            SetUtility.Instance.SetData("insert into cmd_item values (2, 'second', 5)");

            var changed = new Hashtable { { "id", 1 }, { "name", "changed" }, { "qty", 3 } };
            parameters = new DbParameter[0];
            // The update gets the new values, the old row and "id" as the key column, so row 1
            // becomes ("changed", 3).
            builder.GetSqlRowUpdate("cmd_item", changed, row, false, out sql, ref parameters, new[] { "id" }, shown, none, counters);
            Assert.Equal(1, SetUtility.Instance.SetDataWithDbParameters(sql, parameters));

            parameters = new DbParameter[0];
            builder.GetSqlRowSelect("cmd_item", null, new Hashtable { { "id", 1 } }, out sql, ref parameters, shown, none);
            DataRow read = DataTableUtility.Instance.GetDataTableFromSelectWithDbParameters(sql, parameters).Rows[0];
            Assert.Equal(new object[] { 1, "changed", 3 }, read.ItemArray);

            // GetWhere returns only the condition text with its own parameters; the row named
            // "second" came from the literal insert and has qty 5.
            string where = builder.GetWhere(out DbParameter[] whereParameters, WritableTuplet<string, object>.Create("name", "second"));
            Assert.Equal(5, DataTableUtility.Instance.GetDataTableFromSelectWithDbParameters("select qty from cmd_item where " + where, whereParameters).Rows[0][0]);

            // sql is also passed by ref to the delete builder, so it starts out empty.
            sql = "";
            parameters = new DbParameter[0];
            builder.GetSqlRowDelete("cmd_item", changed, false, new[] { "id" }, ref sql, ref parameters, shown, none);
            Assert.Equal(1, SetUtility.Instance.SetDataWithDbParameters(sql, parameters));
            // Only row 2, inserted by literal SQL, is left once row 1 is deleted.
            Assert.Equal(new[] { "second" }, builder.GetStringArrayFromSelect("select name from cmd_item", new object[0]));
            // The lookup returns the column of cmd_item whose name contains "qt".
            Assert.Equal("qty", builder.GetColumnContainingName("cmd_item", "qt"));
        }
    }
}
