/*
 * Checks the permission helper against the security schema built from the library's embedded
 * script: roles per user, table rights per role, denied functions and menus, row filters and
 * change logging. The constructor drops the Security tables and sec_order and then the schema,
 * resets the cached schema and table list, and rebuilds and seeds two users with different roles.
 * Answers are kept in the session, so tests clear it before a question whose data or user has
 * changed. Hooks set on the shared helper are reset in finally blocks.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Database.Security;
using DataAccessLibrary.Utility.Base.WebForms;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Records each trigger call as action, table and row count so the test can compare the
        /// calls made.
        /// </summary>
        private class RecordingProcessor : TriggerActionProcessor
        {
            public readonly List<string> Calls = new List<string>();

            public override void ProcessActionTrigger(string action, string tableName, DataTable actionsToProcess)
            {
                Calls.Add(action + " " + tableName + " " + actionsToProcess.Rows.Count);
            }
        }

        /// <summary>
        /// Shared instance; hooks and settings assigned on it last beyond the test unless reset.
        /// </summary>
        private readonly PermissionHelper security = PermissionHelper.Instance;

        public SecurityTests()
        {
            TestDatabase.Use();
            // Only Security-schema tables and sec_order are dropped, in the order the discoverer
            // returns. The schema can be dropped only once it is empty.
            foreach (var table in SqlExportOrderDiscoverer.Instance.GetPatchedTableNamesInRightOrderForDrop().Where(t => t.Item1.StartsWith("[Security].", System.StringComparison.OrdinalIgnoreCase) || t.Item1 == "[dbo].[sec_order]"))
                SetUtility.Instance.SetData("drop table " + table.Item1);
            SetUtility.Instance.SetData("if exists (select * from INFORMATION_SCHEMA.SCHEMATA where SCHEMA_NAME = 'Security') drop schema Security");
            SchemaUtility.Instance.Clear();
            DbSchema.Instance.TablesInDatabase = null;
            BatchDataBaseUtility.Instance.ExecuteResourceFileStepByStep(typeof(PermissionHelper).Assembly, WhatToDo.DoSetData, false, "SecuritySchema.sql", "[", "]");
            // Seeds the clerk role with insert only, a row filter on owner and insert logging, and
            // the manager role with all rights and a 1=1 filter. It also denies the clerk the
            // Export function and the Admin menu and adds a web log trigger row for sec_order.
            foreach (string sql in new[]
            {
                "insert into Security.Apl_Applications values (1, 'Shop')",
                "insert into Security.Rls_Roles values (1, 'Everyone'), (2, 'Clerk'), (3, 'Manager')",
                "insert into Security.Usr_Users values ('ann'), ('bob')",
                "insert into Security.UHS_UserHasRole values ('ann', 2, 1), ('bob', 3, 1)",
                "insert into Security.TbR_TableRights (Rls_Id, Apl_Id, Tbl_Name, Tbr_OtherTables, TbR_Where, Tbr_CanInsert, Tbr_CanUpdate, Tbr_CanDelete, Tbr_UseWhereInIUD, Tbr_LogInsert) values (2, 1, 'sec_order', '', 'owner = ''{WhereParamUser}''', '1', '0', '0', 0, '1')",
                "insert into Security.TbR_TableRights (Rls_Id, Apl_Id, Tbl_Name, Tbr_OtherTables, TbR_Where, Tbr_CanInsert, Tbr_CanUpdate, Tbr_CanDelete, Tbr_UseWhereInIUD) values (3, 1, 'sec_order', '', '1=1', '1', '1', '1', 0)",
                "insert into Security.RDF_RoleDontHasFunctions values (2, 1, 'Export')",
                "insert into Security.RDM_RoleDontHasMenu values (2, 1, 'Admin')",
                "insert into Security.WLT_WebLogTriggers values ('sec_order', 60000, 1, 'notify')",
                "create table sec_order (id int not null primary key, owner varchar(20))",
            })
            {
                SetUtility.Instance.SetData(sql);
            }
            // The answers are kept in the session, which is one user's.
            HttpContext.Instance.Session.Clear();
        }

        [Fact]
        public void TableRightsFollowTheUsersRoles()
        {
            // Clerk rights: insert only, and updates are not logged.
            Assert.Equal(new[] { true, false, false, false }, new[]
            {
                security.CanInsert("ann", "sec_order", "Shop"), security.CanUpdate("ann", "sec_order", "Shop"),
                security.CanDelete("ann", "sec_order", "Shop"), security.LogUpdate("ann", "sec_order", "Shop")
            });
            Assert.True(security.LogInsert("ann", "sec_order", "Shop"));
            HttpContext.Instance.Session.Clear();
            Assert.True(security.CanDelete("bob", "sec_order", "Shop"));

            // Rights that cannot be read grant nothing and show no row, and nothing is kept.
            SetUtility.Instance.SetData("update Security.TbR_TableRights set Tbr_UseWhereInIUD = 1, Tbr_CanUpdate = 'no_such_column' where Rls_Id = 3");
            Assert.False(security.CanUpdate("bob", "sec_order", "Shop"));
            HttpContext.Instance.Session.Clear();
            // The custom select reads a table that does not exist, so insert is denied and the row
            // filter becomes 1=0, which matches no rows.
            security.CustomSecuritySelect = (user, application) => "SELECT * FROM sec_missing T";
            try
            {
                Assert.False(security.CanInsert("ann", "sec_order", "Shop"));
                Assert.Equal("1=0", security.WhereGetter("ann", "sec_order", "Shop", out _));
            }
            finally
            {
                security.CustomSecuritySelect = null;
            }
            // No session clear comes before this check, so a true answer shows the earlier false
            // one was not kept.
            Assert.True(security.CanInsert("ann", "sec_order", "Shop"));
        }

        [Fact]
        public void RowFiltersGetTheirParameters()
        {
            // The {WhereParamUser} token in the stored filter is filled from the User session
            // value.
            PageValueUtility.Instance.SessionValue["User"] = "ann";
            Assert.Equal("owner = 'ann'", security.WhereGetter("ann", "sec_order", "Shop", out string otherTables));
            Assert.Equal("", otherTables);

            // Rows with no filter or no other tables add nothing to the others.
            SetUtility.Instance.SetData("insert into Security.UHS_UserHasRole values ('ann', 1, 1)");
            // The role added just before has a null filter and an extra table. The combined filter
            // stays the clerk's alone, while the other tables become sec_owner.
            SetUtility.Instance.SetData("insert into Security.TbR_TableRights (Rls_Id, Apl_Id, Tbl_Name, Tbr_OtherTables, TbR_Where) values (1, 1, 'sec_order', 'sec_owner', null)");
            HttpContext.Instance.Session.Clear();
            PageValueUtility.Instance.SessionValue["User"] = "ann";
            Assert.Equal("owner = 'ann'", security.WhereGetter("ann", "sec_order", "Shop", out otherTables));
            Assert.Equal("sec_owner", otherTables);
        }

        [Fact]
        public void RolesFunctionsAndMenusGateTheUser()
        {
            Assert.True(security.IsUserInRole("ann", "Clerk", "Shop"));
            Assert.False(security.IsUserInRole("ann", "Manager", "Shop"));
            Assert.Equal(new[] { "Shop" }, security.GetApplicationsWhereUserIsInRole("ann", "Clerk"));
            Assert.False(security.IsFunctionEnabled("Export", "ann", "Shop"));
            // A function not listed for the role is enabled.
            Assert.True(security.IsFunctionEnabled("Print", "ann", "Shop"));
            Assert.False(security.IsMenuEnabled("Admin", "ann", "Shop"));
            Assert.Equal(new[] { "Admin" }, security.DisallowedMenues("ann", "Shop"));
            Assert.True(security.IsMenuEnabled("Admin", "bob", "Shop"));

            // The hook replaces the role check and supplies its own application list.
            security.CustomIsUserInRole = (string user, string role, string application, out string[] applications) =>
            {
                applications = new[] { "Other" };
                return role == "Auditor";
            };
            try
            {
                Assert.True(security.IsUserInRole("ann", "Auditor", "Shop"));
                Assert.Equal(new[] { "Other" }, security.GetApplicationsWhereUserIsInRole("ann", "Auditor"));
            }
            finally
            {
                security.CustomIsUserInRole = null;
            }
        }

        [Fact]
        public void ChangesToLoggedTablesAreLoggedAndTriggered()
        {
            var processor = new RecordingProcessor();
            security.TriggerActionProcessor = processor;
            security.CurrentApplication = "Shop";
            DataBase.Instance.LoggedTables.Clear();
            security.ConfigureLogging("ann");
            try
            {
                // sec_order must be the only logged table.
                Assert.Equal("sec_order", DataBase.Instance.LoggedTables.Single().Item1);
                SetUtility.Instance.SetData("insert into sec_order values (1, 'ann')");
                SetUtility.Instance.SetData("update sec_order set owner = 'bob'");
            }
            finally
            {
                // The logging switches live on the shared DataBase instance, so they are turned
                // off and cleared even when a check fails.
                DataBase.Instance.IsLoggingEnabled = false;
                DataBase.Instance.LoggedTables.Clear();
            }
            // Only the insert is logged, matching the clerk row, which sets only the insert log
            // flag.
            Assert.Equal("ann Insert sec_order", string.Join(",", DataTableUtility.Instance.GetDataTableFromSelect(
                "select WbL_UserName, WbL_Action, WbL_TableName from Security.WbL_WebLog").Rows.Cast<DataRow>().Select(row => string.Join(" ", row.ItemArray))));
            // One trigger call, for the insert, with a table of one row; the update causes none.
            Assert.Equal(new[] { "Insert sec_order 1" }, processor.Calls);
        }
    }
}
