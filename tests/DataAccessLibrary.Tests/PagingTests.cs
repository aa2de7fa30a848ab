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
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class PageItems : DataTableDefinition
    {
        public static string AssociatedTableName = "page_item";

        public PageItems() : base(typeof(PageItems), "[id]", "", null)
        {
        }
    }

    public class PagingTests
    {
        private static readonly string[] Keys = { "id" };
        private static readonly Dictionary<string, AssociatedField> NoDecodes = new Dictionary<string, AssociatedField>();

        public PagingTests()
        {
            TestDatabase.Use();
            TestDatabase.DropTables("page_item", "page_group");
            SetUtility.Instance.SetData("create table page_group (grp int not null primary key, label varchar(20))");
            SetUtility.Instance.SetData("insert into page_group values (0, 'even'), (1, 'odd')");
            SetUtility.Instance.SetData("create table page_item (id int not null primary key, name varchar(20), grp int references page_group(grp))");
            for (int i = 1; i <= 35; i++)
                SetUtility.Instance.SetData("insert into page_item values ({0}, {1}, {2})", i, "n" + i, i % 2);
            SchemaUtility.Instance.Clear();
            // The moves keep their statements in the session, by filter text, and the current
            // record's keys in the page items.
            HttpContext.Instance.Session.Clear();
            PageValueUtility.Instance.Item.Clear();
        }

        private static string Page(PagingHelper paging)
        {
            var page = new DataTable();
            using (DbDataReader reader = paging.GetDataReader())
                page.Load(reader);
            paging.LoadMinMaxValues(page);
            return string.Join(",", page.Rows.Cast<DataRow>().Select(row => row[0]));
        }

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
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("11,12,13,14,15,16,17,18,19,20", Page(paging));
            paging.MoveNext(Keys, NoDecodes);
            Page(paging);
            paging.MovePrevious(Keys, NoDecodes);
            Assert.Equal("11,12,13,14,15,16,17,18,19,20", Page(paging));
            paging.MoveLast(Keys, NoDecodes);
            Assert.Equal("26,27,28,29,30,31,32,33,34,35", Page(paging));

            Assert.Equal(1, paging.Delete(35));
            Assert.Equal(0, ScalarUtility.Instance.GetScalar<int>("select count(*) from page_item where id = 35"));
            Assert.Throws<DataAccessLibraryException>(() => paging.RowsPerPage = 0);
        }

        [Fact]
        public void AFilterAndADescendingOrderAreKept()
        {
            PagingHelper paging = Paging(" WHERE [grp] = 1", SortDirection.Descending);
            Assert.Equal("17,19,21,23,25,27,29,31,33,35", Page(paging));
            paging.MoveNext(Keys, NoDecodes);
            Assert.Equal("1,3,5,7,9,11,13,15", Page(paging));
        }

        [Fact]
        public void TableDefinitionPagesLoadsBindsAndKeepsTheCurrentKeys()
        {
            var items = new PageItems();
            items.PagingHelper.OrderBy = "[id]";
            items.PagingHelper.FieldNames = Keys;
            items.GenerateSelect();
            items.RowsPerPageNoMoveFirst = 5;
            items.MoveFirst();
            DataSet page = null;
            items.GetDataSet(items.SqlSelect, items.PagingHelper.GetDataReader(), ref page, out string sorts);
            Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, page.Tables[0].Rows.Cast<DataRow>().Select(row => row["id"]));
            items.GetDataSet(items.SqlSelect, null, ref page, out sorts);
            items.MoveNext();
            Assert.Equal(new object[] { "n6", "n7", "n8", "n9", "n10" }, items.GetList().Cast<DataRowView>().Select(row => row["name"]));

            items.PagingHelper.FieldNames = new[] { "id", "name" };
            DataCommonAreaUtility.Instance.DataCommonArea["id"] = 7;
            items.CompleteCommonAreaKeyValuesBySelect();
            Assert.Equal("n7", items.CommonArea["name"]);
        }

        [Fact]
        public void DecodesJoinTheDescriptionAndGenerateCodeThatCompiles()
        {
            AssociatedField decode = new AssociatedField().Create("grp", "page_group", "label", "grp");
            Assert.Equal("page_item LEFT JOIN page_group ON page_item.grp = page_group.grp", decode.GenerateJoin("page_item", "grp", null));
            string description = string.Format(decode.DescriptionFieldsSelect, "page_item", "grp");
            Assert.Equal(new object[] { "odd", "even" }, DataTableUtility.Instance.GetDataTableFromSelect(
                "select " + description + " from page_item where id < 3 order by id").Rows.Cast<DataRow>().Select(row => row[0]));

            decode.Key = "grp";
            var unit = new CodeCompileUnit();
            var codeNamespace = new CodeNamespace("Generated");
            unit.Namespaces.Add(codeNamespace);
            var codeClass = new CodeTypeDeclaration("GeneratedItems") { BaseTypes = { new CodeTypeReference(typeof(DataTableDefinition)) } };
            codeNamespace.Types.Add(codeClass);
            var method = new CodeMemberMethod { Name = "Declare", Attributes = MemberAttributes.Public };
            codeClass.Members.Add(method);
            method.Statements.Add(decode.GenerateDecode(null));
            method.Statements.Add(decode.GenerateStatement(null, "GeneratedItems"));
            method.Statements.Add(new CodeExpressionStatement(decode.CreateAssociatedField()));
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll");
            Assert.Empty(CodeCompiler.Instance.CompileCode(new[] { typeof(DataTableDefinition).Assembly.Location }, CodeCompiler.Instance.Provider, new[] { unit }, path).Errors);
        }
    }
}
