/*
 * Drives the batch script runner, the DDL builders, literal formatting, table backup and date
 * clamping against the SQL Server test database. Scripts come from an embedded resource, a temp
 * file and a resource name, with replacement pairs swapped in. With WhatToDo.CreateScript the
 * statements are queued instead of run, and GetCreatedScript returns the queue and empties it, so
 * each test that reads it drains it first. The DDL test sets the prefix flag on the shared
 * DdlUtility instance and restores it in a finally block, because the instance outlives the test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.CommandBuilders;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Database.TableValues;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.DataAccess.Types;
using DataAccessLibrary.Model.Base.Tuples;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class ScriptTests
    {
        public ScriptTests()
        {
            TestDatabase.Use();
        }

        /// <summary>
        /// One replacement pair: the text NAME_VALUE in the script becomes the given name, which
        /// the following select reads back.
        /// </summary>
        private static WritableTuplet<string, string, bool>[] Name(string name)
        {
            return new[] { WritableTuplet<string, string, bool>.Create("NAME_VALUE", name, false) };
        }

        [Fact]
        public void ScriptsRunBatchByBatchFromTextFileAndResource()
        {
            BatchDataBaseUtility batch = BatchDataBaseUtility.Instance;
            // Manifest resource names are the default namespace plus the folder path plus the file
            // name.
            string script = new StreamReader(typeof(ScriptTests).Assembly.GetManifestResourceStream("DataAccessLibrary.Tests.Scripts.Batch.sql")).ReadToEnd();

            batch.ExecuteScriptStepByStep(WhatToDo.DoSetData, "[", "]", script, Name("text"));
            Assert.Equal("text", ScalarUtility.Instance.GetScalar<string>("select name from batch_item"));

            string file = Path.GetTempFileName();
            // The file copy uses CRLF line endings, checking that batches still split and run.
            File.WriteAllText(file, script.Replace("\n", "\r\n"));
            batch.ExecuteScriptFileStepByStep(WhatToDo.DoSetData, file, "[", "]", Name("file"));
            Assert.Equal("file", ScalarUtility.Instance.GetScalar<string>("select name from batch_item"));
            // Two batches split by GO. Row 0 comes from the first select, which still holds the
            // name written by the file run.
            File.WriteAllText(file, "select [name] from [batch_item]\r\nGO\r\nselect 2");
            Assert.Equal("file", batch.GetDataTableFromScriptFile(file, "[", "]", null).Rows[0][0]);

            // The resource is named here by its file name alone.
            batch.ExecuteResourceFileStepByStep(typeof(ScriptTests).Assembly, WhatToDo.DoSetData, false, "Batch.sql", "[", "]", Name("resource"));
            Assert.Equal("resource", ScalarUtility.Instance.GetScalar<string>("select name from batch_item"));

            // Drains anything queued earlier so the created script holds only this run.
            batch.GetCreatedScript();
            // Nothing runs; the statement marked insert * is replaced by the given insert, and
            // each queued statement is followed by a GO line.
            batch.ExecuteScriptStepByStep(WhatToDo.CreateScript, "[", "]", script, new[] { WritableTuplet<string, string, bool>.Create("insert *", "insert into batch_item values (2, 'cut')", false) });
            string created = batch.GetCreatedScript();
            Assert.Contains("create table batch_item (id int, name varchar(20))\nGO\n", created);
            Assert.Contains("insert into batch_item values (2, 'cut')\nGO\n", created);
            // The text of the replaced part of the script must not reach the output.
            Assert.DoesNotContain("replaced by the caller", created);
            // Reading the created script empties it.
            Assert.Equal("", batch.GetCreatedScript());
        }

        [Fact]
        public void SsmsScriptIsTranslatedToOracleDdl()
        {
            BatchDataBaseUtility.Instance.GetCreatedScript();
            // Reads the embedded Ssms.sql and queues its Oracle translation instead of running it.
            CustomArrayTypeGenerator.Instance.TranslateSqlScriptToOracleScript(typeof(ScriptTests).Assembly, "Ssms.sql", WhatToDo.CreateScript);
            string oracle = BatchDataBaseUtility.Instance.GetCreatedScript();

            Assert.Contains("CREATE TABLE Customer(", oracle);
            Assert.Contains("Id NUMBER NOT NULL", oracle);
            Assert.Contains("Name VARCHAR2(50) NULL", oracle);
            Assert.Contains("Born date NULL", oracle);
            Assert.Contains("CONSTRAINT PK_Customer PRIMARY KEY", oracle);
            // SQL Server-only syntax must all be dropped: USE and SET lines, bracket quoting,
            // clustering and index options, and sort direction.
            foreach (string gone in new[] { "USE ", "SET ", "[", "CLUSTERED", "PAD_INDEX", "PRIMARY]", " ASC" })
                Assert.DoesNotContain(gone, oracle);
        }

        [Fact]
        public void DdlIsBuiltAndRunOnlyWhenMissing()
        {
            // The line table goes first because of the foreign key added below.
            TestDatabase.DropTables("ddl_line", "ddl_head");
            DdlUtility ddl = DdlUtility.Instance;
            // With prefix removal on, t_ddl_head comes out as ddl_head, as the StartsWith check
            // shows.
            ddl.DoRemovePrefix = true;
            try
            {
                // Given to every Execute call alongside the statement. The second loop pass must
                // not fail, so statements already applied are skipped.
                var tables = new List<string> { "ddl_head", "ddl_line" };
                string head = ddl.BuildCreateStatement("t_ddl_head", new[]
                {
                    new TableField { FieldName = "id", FieldType = DatabaseTypes.Instance.IntType },
                    new TableField { FieldName = "code", FieldType = DatabaseTypes.Instance.StringType, StringSize = 10 },
                });
                string line = ddl.BuildCreateStatement("t_ddl_line", new List<TableField>
                {
                    new TableField { FieldName = "id", FieldType = DatabaseTypes.Instance.IntType },
                    new TableField { FieldName = "headid", FieldType = DatabaseTypes.Instance.IntType, AllowNull = true },
                });
                Assert.StartsWith("CREATE TABLE ddl_head\n(\n", head);
                for (int run = 0; run < 2; run++)
                {
                    ExecuteUtility.Instance.ExecuteCreateTable(tables, head);
                    ExecuteUtility.Instance.ExecuteCreateTable(tables, line);
                    ExecuteUtility.Instance.ExecuteCreatePrimaryKey(tables, ddl.BuildPrimaryKey("t_ddl_head", "id"));
                    ExecuteUtility.Instance.ExecuteCreatePrimaryKey(tables, ddl.BuildPrimaryKey("t_ddl_line", "id"));
                    ExecuteUtility.Instance.ExecuteCreateForeignKey(tables, ddl.BuildForeignKey("t_ddl_line", "headid", "t_ddl_head", "id"));
                }
                SetUtility.Instance.SetData(ddl.BuildUniqueConstraint("t_ddl_head", "code"));
                // The column list is given with prefixed names too.
                SetUtility.Instance.SetData(ddl.BuildUniqueConstraint("t_ddl_line", "t_id, t_headid"));
            }
            finally
            {
                ddl.DoRemovePrefix = false;
            }
            // Five constraints: two primary keys, one foreign key and two unique constraints. A
            // second creation of any of them in the loop would raise the count.
            Assert.Equal(5, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where TABLE_NAME in ('ddl_head', 'ddl_line')"));
            SetUtility.Instance.SetData("insert into ddl_head values (1, 'a')");

            // A column grows, its nullability as written.
            SetUtility.Instance.SetData(SetUtility.Instance.AlterColumnSize("ddl_head", "code", typeof(string), 60));
            SetUtility.Instance.SetData("insert into ddl_head values (3, {0})", new string('c', 60));
            Assert.Equal("YES", ScalarUtility.Instance.GetScalar<string>("select IS_NULLABLE from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ddl_head' and COLUMN_NAME = 'code'"));
            // No head with id 2 exists, only 1 and 3, so the foreign key rejects this line.
            Assert.ThrowsAny<Exception>(() => SetUtility.Instance.SetData("insert into ddl_line values (1, 2)"));
        }
            [Fact]
        public void CreateDatabaseDropsAndCreatesIt()
        {
            // A second run drops and recreates the database, so exactly one entry remains.
            for (int run = 0; run < 2; run++)
                ImportExportUtility.Instance.CreateUser(null, WhatToDo.DoSetData, "dal_created", "user", "secret");
            Assert.Equal(1, ScalarUtility.Instance.GetScalar<int>("select count(*) from master.sys.sysdatabases where name = {0}", "dal_created"));

            // Other providers read the embedded CreateUser.sql, with the user and password queued as replacements.
            var replaceParts = new List<WritableTuplet<string, string, bool>>();
            // Same connection string under another provider name.
            ConnectionStringInitializer.Instance.InitializeConnectionString(TestDatabase.ConnectionString, "Oracle.DataAccess.Client");
            string script = CreateUserUtility.Instance.BuildCreateUserStatement(replaceParts, "CreateUser.sql", "user", "secret", "db", out string longSeparator, out string shortSeparator);
            // The script keeps a {0} placeholder, while the user and password are queued in
            // replaceParts in that order.
            Assert.Contains("{0}", script);
            Assert.Equal(new[] { "user", "secret" }, replaceParts.ConvertAll(part => part.Item2));
            string file = Path.GetTempFileName();
            // With CreateScript and a file, the script is written to the file with the user and
            // password filled in.
            ImportExportUtility.Instance.CreateUser(file, WhatToDo.CreateScript, "db", "scott", "tiger");
            Assert.Contains("CREATE USER scott IDENTIFIED BY tiger", File.ReadAllText(file));
        }

        [Fact]
        public void LiteralsInsertValuesThatReadBackEqual()
        {
            // Formatter for the current provider; each Get call returns the SQL text for one
            // value.
            DbValueToVarchar literal = ValueToVarchar.Instance.CurrentValueToVarchar;
            var when = new DateTime(2026, 3, 4, 14, 5, 6);
            TestDatabase.DropTables("literal_row");
            SetUtility.Instance.SetData("create table literal_row (s varchar(20), i int, d decimal(9,2), t datetime, b bit, v varbinary(10), n varchar(5))");
            // The values are joined into the statement as literals, so the formatter must escape
            // the apostrophe and render the bytes for the insert to parse and read back equal.
            SetUtility.Instance.SetData("insert into literal_row values (" + string.Join(", ", literal.GetStringValue("O'Hara"), literal.GetIntegerValue(-7),
                literal.GetDecimalValue(12.5m), literal.GetDateTimeValue(when), literal.GetBooleanValue(true), literal.GetBinaryValue(new byte[] { 0x0A, 0xFF }), literal.GetNullValue()) + ")");

            DataRow row = DataTableUtility.Instance.GetDataTableFromSelect("select * from literal_row").Rows[0];
            // Each column reads back as the value given, and the null literal reads back as
            // DBNull.
            Assert.Equal(new object[] { "O'Hara", -7, 12.5m, when, true, new byte[] { 0x0A, 0xFF }, DBNull.Value }, row.ItemArray);
            // The Oracle formatter renders dates with to_date and a 24-hour pattern, and binary
            // values as hextoraw of their hex text.
            Assert.Equal("to_date('2026-03-04 14:05:06','yyyy-mm-dd hh24:mi:ss')", new OracleClientValueToVarchar().GetDateTimeValue(when));
            Assert.Equal("hextoraw('0AFF')", new OracleClientValueToVarchar().GetBinaryValue(new byte[] { 0x0A, 0xFF }));
        }

        [Fact]
        public void BackupCopiesEveryTableAndReplacesOldBackups()
        {
            // Drops backups left from earlier runs as well.
            TestDatabase.DropTables("backed", "backed_BAK", "bs1", "bs1_BAK");
            SetUtility.Instance.SetData("create table bs1 (id int)");
            SetUtility.Instance.SetData("create table backed (id int)");
            SetUtility.Instance.SetData("insert into backed values (1)");
            DbSchemaUtility.Instance.BackupTables();
            SetUtility.Instance.SetData("insert into backed values (2)");
            DbSchemaUtility.Instance.BackupTables();

            // The second backup replaces the first, so backed_BAK holds both rows. No table with a
            // doubled _BAK suffix appears, so existing backups are not themselves backed up.
            Assert.Equal(2, ScalarUtility.Instance.GetScalar<int>("select count(*) from backed_BAK"));
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME like '%_BAK_BAK'"));
            // The empty table bs1 still gets a backup.
            Assert.Equal(1, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bs1_BAK'"));

            // A database with no tables has nothing to back up.
            ImportExportUtility.Instance.CreateUser(null, WhatToDo.DoSetData, "dal_empty", "user", "secret");
            // Points the connection at the new empty database, where the following statements run.
            ConnectionStringInitializer.Instance.InitializeConnectionString(TestDatabase.ConnectionString.Replace("dal_test", "dal_empty"), "System.Data.SqlClient");
            DbSchemaUtility.Instance.BackupTables();
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from INFORMATION_SCHEMA.TABLES"));
        }

        [Fact]
        public void DatesBefore1753AreClamped()
        {
            var old = new DateTime(1000, 5, 2, 10, 30, 0);
            // Only the date moves to the floor; the time of day is kept.
            var clamped = new DateTime(1753, 1, 1, 10, 30, 0);
            var dictionary = new Dictionary<string, object> { { "a", old }, { "b", old }, { "c", "x" } };
            var list = new List<object> { old, 1 };
            var tuple = WritableTuplet<string, object>.Create("a", old);
            // Each overload rewrites in place: dictionary values, list items and the tuple's
            // second item. Entries that are not dates stay as they are.
            DateTimeUtility.Instance.ArrangeDateTimeValue(dictionary);
            DateTimeUtility.Instance.ArrangeDateTimeValue(list);
            DateTimeUtility.Instance.ArrangeDateTimeValue(tuple);
            Assert.Equal(new object[] { clamped, clamped, "x", clamped, 1, clamped }, new[] { dictionary["a"], dictionary["b"], dictionary["c"], list[0], list[1], tuple.Item2 });
        }
    }
}
