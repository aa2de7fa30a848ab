/*
 * Exercises paging over a SQL Server table of 35 rows, each filed under one of two groups by
 * parity, and checks the keys each move returns. The constructor rebuilds both tables and clears
 * the session and page items, so every test starts with no kept statement or current key. Page
 * reads one page through the helper's reader and passes it to LoadMinMaxValues, which gives the
 * next move the page's bounds. Paging builds a helper, generates its select and sets ten rows a
 * page. Further tests cover a table definition subclass and decode joins whose generated code is
 * compiled, loaded and run.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.DataTableViewEdit;
using DataAccessLibrary.Model.Base.Exceptions;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.CodeGeneration.CodeCompilation;
using DataAccessLibrary.Utility.Database.Visualization;
using DataAccessLibrary.Utility.Database.Visualization.TableVisualization;
using Xunit;

namespace DataAccessLibrary.Tests
{
    /// <summary>
    /// Table definition whose base constructor gets the type, the order [id] and a filter. The
    /// second constructor takes the filter without its WHERE keyword, as the odd-rows test passes
    /// it.
    /// </summary>
    public class PageItems : DataTableDefinition
    {
        public static string AssociatedTableName = "page_item";

        public PageItems() : base(typeof(PageItems), "[id]", "", null)
        {
        }

        public PageItems(string where) : base(typeof(PageItems), "[id]", where, null)
        {
        }
    }

    public class PagingTests
    {
        /// <summary>
        /// Single key column, given both as FieldNames and to every move.
        /// </summary>
        private static readonly string[] Keys = { "id" };
        /// <summary>
        /// Empty decode map, given to every move that takes one.
        /// </summary>
        private static readonly Dictionary<string, AssociatedField> NoDecodes = new Dictionary<string, AssociatedField>();

        public PagingTests()
        {
            TestDatabase.Use();
            // page_item goes first because its grp column references page_group.
            TestDatabase.DropTables("page_item", "page_group");
            SetUtility.Instance.SetData("create table page_group (code int not null primary key, label varchar(20))");
            // Codes 0 and 1 match i % 2 below, so odd ids fall in group 1 and even ids in group 0.
            SetUtility.Instance.SetData("insert into page_group values (0, 'even'), (1, 'odd')");
            SetUtility.Instance.SetData("create table page_item (id int not null primary key, name varchar(20), grp int references page_group(code))");
            // Ids 1 to 35 make three full pages of ten and a last page of five, which the moves
            // past the end rely on.
            for (int i = 1; i <= 35; i++)
                SetUtility.Instance.SetData("insert into page_item values ({0}, {1}, {2})", i, "n" + i, i % 2);
            SchemaUtility.Instance.Clear();
            // The moves keep their statements in the session, by filter text, and the current
            // record's keys in the page items.
            HttpContext.Instance.Session.Clear();
            PageValueUtility.Instance.Item.Clear();
        }

        /// <summary>
        /// Loads the page into a DataTable and disposes the reader, then gives the page to
        /// LoadMinMaxValues so the following move knows its first and last keys. Returns the first
        /// column joined by commas, which is empty when the page has no rows.
        /// </summary>
        private static string Page(PagingHelper paging)
        {
            var page = new DataTable();
            using (DbDataReader reader = paging.GetDataReader())
                page.Load(reader);
            paging.LoadMinMaxValues(page);
            return string.Join(",", page.Rows.Cast<DataRow>().Select(row => row[0]));
        }

        /// <summary>
        /// The filter text is passed whole, with its WHERE keyword if any, and the order is [id] in
        /// the given direction.
        /// </summary>
        private static PagingHelper Paging(string where, SortDirection direction)
        {
            var paging = new PagingHelper("page_item") { OrderBy = "[id]", FieldNames = Keys, SortDirection = direction };
            paging.GenerateSelect(where, paging.OrderBy);
            paging.RowsPerPage = 10;
            return paging;
        }

        [Fact]
        public void PagesComeInKeyOrderAndRowsAreDeletedByKey()
        {
            PagingHelper paging = Paging("", SortDirection.Ascending);
            Assert.Equal("1,2,3,4,5,6,7,8,9,10", Page(paging));
            // Plain moves go from the page's edge, whatever the current record.
            DataCommonAreaUtility.Instance.DataCommonArea["id"] = 12;
            // Id 12 is on the next page, yet the move starts after the shown page's last key 10,
            // giving 11 to 20.
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("11,12,13,14,15,16,17,18,19,20", Page(paging));
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("21,22,23,24,25,26,27,28,29,30", Page(paging));
            // Going back from the page 21 to 30 gives the ten keys before 21.
            paging.MovePrevious(Keys, NoDecodes);
            Assert.Equal("11,12,13,14,15,16,17,18,19,20", Page(paging));

            // Moves that include the current record start there on every call.
            for (int call = 0; call < 2; call++)
            {
                // The decodes come first and the keys second, the reverse of the plain moves. With
                // current id 12 both passes give 12 to 21, so the bounds Page loads do not shift
                // the start.
                paging.MoveNextIncludeCurrent(NoDecodes, Keys);
                Assert.Equal("12,13,14,15,16,17,18,19,20,21", Page(paging));
            }

            // An empty page past the end keeps the bounds of the last one.
            paging.MoveLast(Keys, NoDecodes);
            // MoveLast gives the final ten keys, 26 to 35, not only the five left after the third
            // full page.
            Assert.Equal("26,27,28,29,30,31,32,33,34,35", Page(paging));
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("", Page(paging));
            paging.MovePrevious(Keys, NoDecodes);
            // Going back from the kept bounds 26 to 35 gives the ten keys before 26.
            Assert.Equal("16,17,18,19,20,21,22,23,24,25", Page(paging));

            // Delete takes a key value and returns the affected row count, one here.
            Assert.Equal(1, paging.Delete(35));
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from page_item where id = 35"));
            // A page size of zero is rejected with the library's exception.
            Assert.Throws<DataAccessLibraryException>(() => paging.RowsPerPage = 0);
        }

        [Fact]
        public void AFilterAndADescendingOrderAreKept()
        {
            // Descending, the first page holds the ten largest odd keys, 35 down to 17, though its
            // rows read back in ascending order. The next page holds the eight left.
            PagingHelper paging = Paging(" WHERE [grp] = 1", SortDirection.Descending);
            Assert.Equal("17,19,21,23,25,27,29,31,33,35", Page(paging));
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("1,3,5,7,9,11,13,15", Page(paging));

            // A filter set through the Where property, with or without its keyword.
            foreach (string where in new[] { " WHERE [grp] = 0", "[grp] = 0" })
            {
                // Cleared on each pass so the second filter starts with no statement kept from the
                // first.
                HttpContext.Instance.Session.Clear();
                // Both forms of the filter must give the same even keys. GenerateSelect takes no
                // arguments here, so the filter comes only from the Where property.
                paging = new PagingHelper("page_item") { OrderBy = "[id]", FieldNames = Keys, Where = where };
                paging.GenerateSelect();
                paging.RowsPerPage = 10;
                Assert.Equal("2,4,6,8,10,12,14,16,18,20", Page(paging));
                paging.MoveNext(Keys, NoDecodes);
                // The seven even keys 22 to 34 make the short last page.
                Assert.Equal("22,24,26,28,30,32,34", Page(paging));
            }
        }

        [Fact]
        public void TableDefinitionPagesLoadsBindsAndKeepsTheCurrentKeys()
        {
            var items = new PageItems();
            items.PagingHelper.OrderBy = "[id]";
            items.PagingHelper.FieldNames = Keys;
            items.GenerateSelect();
            // Five rows a page; MoveFirst then positions on ids 1 to 5.
            items.RowsPerPageNoMoveFirst = 5;
            items.MoveFirst();
            DataSet page = null;
            // Fills the ref DataSet from the helper's reader. The next call passes a null reader
            // and reuses the same DataSet.
            items.GetDataSet(items.SqlSelect, items.PagingHelper.GetDataReader(), ref page, out string sorts);
            Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, page.Tables[0].Rows.Cast<DataRow>().Select(row => row["id"]));
            items.GetDataSet(items.SqlSelect, null, ref page, out sorts);
            items.MoveNext();
            // After MoveNext the list shows the names of ids 6 to 10.
            Assert.Equal(new object[] { "n6", "n7", "n8", "n9", "n10" }, items.GetList().Cast<DataRowView>().Select(row => row["name"]));

            // FieldNames is widened to id and name so the select can fill name for common-area id
            // 7.
            items.PagingHelper.FieldNames = new[] { "id", "name" };
            DataCommonAreaUtility.Instance.DataCommonArea["id"] = 7;
            items.CompleteCommonAreaKeyValuesBySelect();
            Assert.Equal("n7", items.CommonArea["name"]);

            // The page of the current record starts at it; with no current record it is the first.
            items.PagingHelper.FieldNames = Keys;
            DataCommonAreaUtility.Instance.DataCommonArea["id"] = 12;
            items.MoveCurrent(true);
            Assert.Equal(new object[] { 12, 13, 14, 15, 16 }, items.GetDataSet(null, out DbDataReader reader).Tables[0].Rows.Cast<DataRow>().Select(row => row["id"]));
            // The reader given back through out is closed once the data set is filled.
            Assert.True(reader.IsClosed);
            // Clearing the page items removes the current key, so the same call falls back to the
            // first page.
            PageValueUtility.Instance.Item.Clear();
            items.MoveCurrent(true);
            Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, items.GetDataSet(null, out reader).Tables[0].Rows.Cast<DataRow>().Select(row => row["id"]));

            // The order and the filter given to the constructor are kept.
            var odd = new PageItems("[grp] = 1");
            odd.PagingHelper.FieldNames = Keys;
            odd.GenerateSelect();
            odd.RowsPerPageNoMoveFirst = 5;
            odd.MoveFirst();
            // The filter keeps odd ids, so the first five are 1 to 9.
            Assert.Equal(new object[] { 1, 3, 5, 7, 9 }, odd.GetList().Cast<DataRowView>().Select(row => row["id"]));

            // The current record's statement is kept per table, whatever the filter.
            var groups = new PagingHelper("page_group") { OrderBy = "[code]", FieldNames = new[] { "code" } };
            groups.GenerateSelect();
            items.MoveCurrentCore(out _);
            // MoveCurrentCore returns the statement text. For the group helper it must name
            // page_group, not the page_item statement kept just before.
            Assert.Contains("page_group", groups.MoveCurrentCore(out _, new[] { "code" }, NoDecodes));
        }

        [Fact]
        public void DecodesJoinTheDescriptionAndGenerateCodeThatCompiles()
        {
            // Decode of page_item.grp through page_group.code to its label.
            AssociatedField decode = new AssociatedField().Create("grp", "page_group", "label", "code");
            Assert.Equal("page_item LEFT JOIN page_group ON page_item.grp = page_group.code", decode.GenerateJoin("page_item", "grp", null));
            // DescriptionFieldsSelect is a format string that takes the table and the field. The
            // select built from it gives labels for ids 1 and 2: odd, then even.
            string description = string.Format(decode.DescriptionFieldsSelect, "page_item", "grp");
            // The Code: prefix and the cast are stripped, leaving the bare column.
            Assert.Equal("page_group.code", new AssociatedField { DescriptionFields = "Code: cast(page_group.code as int)" }.DescriptionFieldNoCode);
            Assert.Equal(new object[] { "odd", "even" }, DataTableUtility.Instance.GetDataTableFromSelect(
                "select " + description + " from page_item where id < 3 order by id").Rows.Cast<DataRow>().Select(row => row[0]));

            // A loaded field gives GenerateLoadedFieldsStatement something to emit.
            decode.LoadedFields.Add(new OtherFieldDefinition("label", "grp"));
            var unit = new CodeCompileUnit();
            var codeNamespace = new CodeNamespace("Generated");
            unit.Namespaces.Add(codeNamespace);
            // The generated class derives from DataTableDefinition so the loaded instance can be
            // cast to it.
            var codeClass = new CodeTypeDeclaration("GeneratedItems") { BaseTypes = { new CodeTypeReference(typeof(DataTableDefinition)) } };
            codeNamespace.Types.Add(codeClass);
            var method = new CodeMemberMethod { Name = "Declare", Attributes = MemberAttributes.Public };
            codeClass.Members.Add(method);
            method.Statements.Add(decode.GenerateDecode(null));
            method.Statements.Add(decode.GenerateStatement(null, "GeneratedItems"));
            method.Statements.Add(new CodeExpressionStatement(decode.CreateAssociatedField()));
            method.Statements.AddRange(decode.GenerateLoadedFieldsStatement(null, "GeneratedItems").ToArray());
            // A random name in the temp folder keeps each run's assembly apart. The library's
            // assembly is the only reference given to the compiler.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll");
            Assert.Empty(CodeCompiler.Instance.CompileCode(new[] { typeof(DataTableDefinition).Assembly.Location }, CodeCompiler.Instance.Provider, new[] { unit }, path).Errors);

            // The generated code, run, registers the same decode with its loaded field.
            var generated = (DataTableDefinition)Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(path).GetType("Generated.GeneratedItems"));
            generated.GetType().GetMethod("Declare").Invoke(generated, null);
            // Equal joins show that the generated code registered the decode under grp with the
            // same tables and fields.
            Assert.Equal(decode.GenerateJoin("page_item", "grp", null), generated.Decodes["grp"].GenerateJoin("page_item", "grp", null));
            Assert.Equal("label", generated.Decodes["grp"].LoadedFields[0].OtherFieldName);
        }
    }
}
