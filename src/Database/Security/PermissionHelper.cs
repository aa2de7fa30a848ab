/*
 * Answers permission questions for a user against security tables of roles, memberships, table
 * rights and disallowed functions and menus, and logs data changes. The Can* and Log* checks go
 * through CanDoAction, which reads the rows built by GetSecuritySelect and folds each one into a
 * single answer with GetValue. WhereGetter turns the same rows into a row filter. Answers and
 * settings live in session state, so each is computed once per session and key, and the shared
 * Instance holds no fields. ConfigureLogging hooks DataBase so that LogAction writes each change
 * to a logged table and then checks it against trigger thresholds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Delegates.Database;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Delegates.DataAccess;
using DataAccessLibrary.Utility.Base.WebForms;

namespace DataAccessLibrary.Database.Security
{
    /// <summary>
    /// Per-session permission logic behind one shared instance; every property except Instance
    /// keeps its value in session state.
    /// </summary>
    public class PermissionHelper
    {
        /// <summary>
        /// Callback that gets the exception whenever reading rights fails; when it is null, a
        /// failure only leads to the calling method's fallback result. It is stored in
        /// HttpContext.Instance.Session directly, not through PageValueUtility.
        /// </summary>
        public DisplaySecurityErrorDelegate DisplaySecurityError
        {
            get { return (DisplaySecurityErrorDelegate)HttpContext.Instance.Session["DisplaySecurityError"]; }
            set { HttpContext.Instance.Session["DisplaySecurityError"] = value; }
        }

        /// <summary>
        /// These three checks pass their own action name to CanDoAction. That name selects the
        /// column read (here TbR_CanDelete) and the session key (CanDelete plus the table name).
        /// </summary>
        public bool CanDelete(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "CanDelete");
        }

        public bool CanInsert(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "CanInsert");
        }

        public bool CanUpdate(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "CanUpdate");
        }

        /// <summary>
        /// Turns on change logging when any table-rights row for the user's roles in
        /// CurrentApplication carries log settings. GetLoggingFrom supplies both the FROM/WHERE
        /// text and the role names that fill its IN list, so one clause serves both the count and
        /// the row query.
        /// </summary>
        public void ConfigureLogging(string userName)
        {
            string[] roles;
            string ret = GetLoggingFrom(userName, out roles);

            // The count alone decides whether logging is enabled; with no matching rows the
            // logging settings on DataBase stay as they were.
            if (DbConvert.Instance.ToBoolean(ScalarUtility.Instance.GetScalar<object>("select count(*) from " + ret, roles)))
            {
                // The flag and the new hook go together. The lambda below takes the place of the
                // hook the constructor installed, and LogAction runs the trigger check itself
                // after inserting its row, so triggers still run.
                DataBase.Instance.IsLoggingEnabled = true;
                // A change the library makes to a logged table is written to the log for this user.
                DataBase.Instance.ProcessActionIfNeeded = (action, tableName) => LogAction(userName, action, tableName);
                // Each returned right becomes one LoggedTables entry with per-operation flags for
                // its table, read from Tbl_Name in column 0.
                DbDataReader reader =
                DataReaderUtility.Instance.GetDataReader("select Tbl_Name, Tbr_LogInsert, Tbr_LogUpdate, Tbr_LogDelete, Tbr_UseWhereInIUD from " + ret, roles);
                while (reader.Read())
                {
                    // Flags start true and GetValue ANDs each right into them, so a zero right
                    // turns logging off for that operation. For a row with Tbr_UseWhereInIUD set,
                    // the column text is evaluated against the table under the user's row filter
                    // instead.
                    bool logInsert = true;
                    bool logUpdate = true;
                    bool logDelete = true;
                    GetValue(userName, DbConvert.Instance.ToString(reader[0]), CurrentApplication, "LogInsert", ref logInsert, reader);
                    GetValue(userName, DbConvert.Instance.ToString(reader[0]), CurrentApplication, "LogUpdate", ref logUpdate, reader);
                    GetValue(userName, DbConvert.Instance.ToString(reader[0]), CurrentApplication, "LogDelete", ref logDelete, reader);
                    DataBase.Instance.LoggedTables.Add(WritableTuplet<string, bool, bool, bool>.Create(DbConvert.Instance.ToString(reader[0]), logInsert, logUpdate, logDelete));
                }
                // Closed only after the loop; GetValue may call WhereGetter, which opens its own
                // reader while this one is still open.
                reader.Close();
            }
        }

        /// <summary>
        /// Like the Can* checks, these read TbR_LogDelete, TbR_LogInsert or TbR_LogUpdate through
        /// CanDoAction. They share its session caching under keys such as LogDelete plus the table
        /// name.
        /// </summary>
        public bool LogDelete(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "LogDelete");
        }

        public bool LogInsert(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "LogInsert");
        }

        public bool LogUpdate(string userName, string tableName, string applicationName)
        {
            return CanDoAction(userName, tableName, applicationName, "LogUpdate");
        }

        /// <summary>
        /// Builds a user's row filter for a table by ANDing the TbR_Where text of every matching
        /// rights row. otherTables receives the comma-joined Tbr_OtherTables of those rows.
        /// Example: rows (Where 'A=1', others 'X') and (Where 'B=2', others 'Y') give 'A=1 AND B=2'
        /// and 'X, Y'.
        /// </summary>
        public string WhereGetter(string userName, string tableName, string applicationName, out string otherTables)
        {
            otherTables = null;
            // A null user name means no filtering: an empty filter comes back and nothing is
            // cached.
            if (userName == null)
                return "";
            // Results are cached per table under Where<table> and OtherTables<table>. An empty
            // filter is cached as "", which is not null and so also counts as a hit.
            if (PageValueUtility.Instance.SessionValue["Where" + tableName] != null)
            {
                otherTables = (string)PageValueUtility.Instance.SessionValue["OtherTables" + tableName];
                return (string)PageValueUtility.Instance.SessionValue["Where" + tableName];
            }
            DbParameter usrName;
            DbParameter tblName;
            DbParameter aplName;
            string select = GetSecuritySelect(userName, tableName, applicationName, out usrName, out tblName, out aplName);
            string ret = "";
            DbDataReader reader = null;
            try
            {
                // The application-name parameter is passed only when GetSecuritySelect created
                // one, which happens only when applicationName is not null.
                reader = aplName != null ? DataReaderUtility.Instance.GetDataReader(select, CommandType.Text, new object[] { usrName, tblName, aplName })
                    : DataReaderUtility.Instance.GetDataReader(select, CommandType.Text, new object[] { usrName, tblName });
                // No reader and no rows both mean an unrestricted table, cached as an empty filter
                // with no other tables.
                if (reader == null)
                {
                    PageValueUtility.Instance.SessionValue["OtherTables" + tableName] = null;
                    PageValueUtility.Instance.SessionValue["Where" + tableName] = "";
                    return "";
                }
                if (!reader.Read())
                {
                    reader.Close();
                    PageValueUtility.Instance.SessionValue["OtherTables" + tableName] = null;
                    PageValueUtility.Instance.SessionValue["Where" + tableName] = "";
                    return "";
                }
                do
                {
                    // A row with no other tables or no filter adds nothing.
                    string others = DbConvert.Instance.ToString(reader.GetValue(reader.GetOrdinal("Tbr_OtherTables")));
                    // The first non-empty value is taken as is; later non-empty values are
                    // appended after a comma.
                    if (string.IsNullOrEmpty(otherTables))
                        otherTables = others ?? otherTables;
                    else if (!string.IsNullOrEmpty(others))
                        otherTables += ", " + others;
                    string where = DbConvert.Instance.ToString(reader.GetValue(reader.GetOrdinal("TbR_Where")));
                    // Filters are joined with AND, so a row must meet every rights row's condition
                    // to be returned.
                    if (!string.IsNullOrEmpty(where))
                        ret += (ret != "" ? " AND " : "") + where;
                } while (reader.Read());
                reader.Close();
            }
            catch (Exception ex)
            {
                if (DisplaySecurityError != null)
                    DisplaySecurityError(ex);
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                // Rights that could not be read show no row, and nothing is kept for the session.
                otherTables = null;
                return "1=0";
            }
            // Placeholders are resolved before caching, so the cached filter keeps the session
            // values current at this first call. Later changes to them are not seen until the
            // Where<table> entry is cleared.
            ret = ArrangeWhereParameters(ret);
            PageValueUtility.Instance.SessionValue["OtherTables" + tableName] = otherTables;
            PageValueUtility.Instance.SessionValue["Where" + tableName] = ret;
            return ret;
        }

        /// <summary>
        /// Decides one action on one table. It starts from true and ANDs in the matching column of
        /// each rights row through GetValue, so every row must grant the action; rows with
        /// TbR_CanInsert 1 and 0 give false. The answer is cached under the action name plus the
        /// table name, e.g. CanInsertOrders.
        /// </summary>
        private bool CanDoAction(string userName, string tableName, string applicationName, string action)
        {
            bool ret = true;
            // A null user is granted every action, and that answer is cached too.
            if (userName == null)
            {
                PageValueUtility.Instance.SessionValue[action + tableName] = true;
                return true;
            }
            if (PageValueUtility.Instance.SessionValue[action + tableName] != null)
                return (bool)PageValueUtility.Instance.SessionValue[action + tableName];
            DbDataReader reader = null;
            DbParameter usrName;
            DbParameter tblName;
            DbParameter aplName;
            string select = GetSecuritySelect(userName, tableName, applicationName, out usrName, out tblName, out aplName);
            try
            {
                reader = aplName != null
                    ? DataReaderUtility.Instance.GetDataReader(select, CommandType.Text, new object[] { usrName, tblName, aplName })
                    : DataReaderUtility.Instance.GetDataReader(select, CommandType.Text, new object[] { usrName, tblName });
                // With no reader or no rights rows the action is allowed, and that answer is
                // cached.
                if (reader == null)
                {
                    PageValueUtility.Instance.SessionValue[action + tableName] = true;
                    return true;
                }
                if (!reader.Read())
                {
                    reader.Close();
                    PageValueUtility.Instance.SessionValue[action + tableName] = true;
                    return true;
                }
                do
                {
                    bool? granted;
                    // GetValue returns null after a row has been folded into ret, and false only
                    // when reading that row threw. That false is returned at once and, unlike a
                    // normal result, is not cached.
                    if ((granted = GetValue(userName, tableName, applicationName, action, ref ret, reader)) != null)
                        return granted.Value;
                } while (reader.Read());
                reader.Close();
            }
            catch (Exception ex)
            {
                if (DisplaySecurityError != null)
                    DisplaySecurityError(ex);
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                // Rights that could not be read grant nothing, and nothing is kept for the session.
                return false;
            }
            PageValueUtility.Instance.SessionValue[action + tableName] = ret;
            return ret;
        }

        /// <summary>
        /// Returns the FROM/WHERE text shared by both queries in ConfigureLogging: rights rows
        /// joined to their roles that carry log columns. It limits them through an IN list to the
        /// roles GetUserRoles finds for CurrentApplication, including the Public entry it prepends
        /// when any exist.
        /// </summary>
        private string GetLoggingFrom(string userName, out string[] roles)
        {
            string app = CurrentApplication;
            roles = GetUserRoles(userName, app, null, out var applications);
            return GetSchemaPrefix() + "TbR_TableRights join " + GetSchemaPrefix() + "Rls_Roles on TbR_TableRights.Rls_Id=Rls_Roles.Rls_id where (Tbr_LogInsert is not null or Tbr_LogInsert <>'' or Tbr_LogUpdate is not null or Tbr_LogUpdate <>'' or Tbr_LogDelete is not null or Tbr_LogDelete <>'') and Rls_Name in " + ParameterManipulation.Instance.GetWhereWithIn(roles);
        }

        /// <summary>
        /// Folds one rights row into ret for the given action, reading column TbR_ plus the action
        /// name. Without Tbr_UseWhereInIUD, the column has to convert to a non-zero integer. With
        /// it, the column text, the table name and the user's filter from WhereGetter go to
        /// ValueUtility.Instance.GetValueFromTable, whose result is converted to a boolean. Returns
        /// null when folded, false when reading threw.
        /// </summary>
        private bool? GetValue(string userName, string tableName, string applicationName, string action, ref bool ret, DbDataReader reader)
        {
            try
            {
                if (DbConvert.Instance.ToBoolean(reader["Tbr_UseWhereInIUD"]))
                {
                    string where = WhereGetter(userName, tableName, applicationName, out _);
                    ret &= DbConvert.Instance.ToBoolean(ValueUtility.Instance.GetValueFromTable(DbConvert.Instance.ToString(reader[reader.GetOrdinal("TbR_" + action)]), tableName, where));
                }
                else
                {
                    ret &= DbConvert.Instance.ToInt32(DbConvert.Instance.ToString(reader["TbR_" + action])) != 0;
                }
            }
            catch (Exception ex)
            {
                if (DisplaySecurityError != null)
                    DisplaySecurityError(ex);
                // The reader belongs to the caller; closing it here means CanDoAction, which
                // returns this false at once, leaves no reader open.
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                return false;
            }
            return null;
        }

        /// <summary>
        /// GetRolesForUser calls this delegate instead of GetUserRoles, but GetLoggingFrom still
        /// uses GetUserRoles directly. It is stored under the session key CustomUserInRole.
        /// </summary>
        public CustomGetUserRolesDelegate CustomGetUserRoles
        {
            get { return (CustomGetUserRolesDelegate)PageValueUtility.Instance.SessionValue["CustomUserInRole"]; }
            set { PageValueUtility.Instance.SessionValue["CustomUserInRole"] = value; }
        }

        /// <summary>
        /// When set, a non-null answer decides IsUserInRole outright; a null answer falls through
        /// to the role list.
        /// </summary>
        public CustomIsUserInRoleDelegate CustomIsUserInRole
        {
            get { return (CustomIsUserInRoleDelegate)PageValueUtility.Instance.SessionValue["CustomIsUserInRole"]; }
            set { PageValueUtility.Instance.SessionValue["CustomIsUserInRole"] = value; }
        }

        /// <summary>
        /// Consulted only while the per-user cache entry is empty; its result is cached exactly
        /// like the SQL result.
        /// </summary>
        public CustomDisallowedFunctionsDelegate CustomDisallowedFunctions
        {
            get { return (CustomDisallowedFunctionsDelegate)PageValueUtility.Instance.SessionValue["CustomDisallowedFunctions"]; }
            set { PageValueUtility.Instance.SessionValue["CustomDisallowedFunctions"] = value; }
        }

        public CustomDisallowedMenuesDelegate CustomDisallowedMenues
        {
            get { return (CustomDisallowedMenuesDelegate)PageValueUtility.Instance.SessionValue["CustomDisallowedMenues"]; }
            set { PageValueUtility.Instance.SessionValue["CustomDisallowedMenues"] = value; }
        }

        /// <summary>
        /// Replaces the default rights query text. GetSecuritySelect still appends its own WHERE on
        /// T.Usr_Name and the table parameter, so the custom text has to accept a trailing WHERE
        /// that refers to alias T.
        /// </summary>
        public CustomSecuritySelectDelegate CustomSecuritySelect
        {
            get { return (CustomSecuritySelectDelegate)PageValueUtility.Instance.SessionValue["CustomSecuritySelect"]; }
            set { PageValueUtility.Instance.SessionValue["CustomSecuritySelect"] = value; }
        }

        /// <summary>
        /// When set, supplies the table-name parameter for the rights query's WHERE in place of the
        /// Tbl_Name parameter.
        /// </summary>
        public CustomGetSecurityParameterDelegate CustomGetSecurityParameter
        {
            get { return (CustomGetSecurityParameterDelegate)PageValueUtility.Instance.SessionValue["CustomGetSecurityParameter"]; }
            set { PageValueUtility.Instance.SessionValue["CustomGetSecurityParameter"] = value; }
        }

        /// <summary>
        /// Application name that ConfigureLogging uses for roles and rights; null until set.
        /// </summary>
        public string CurrentApplication
        {
            get { return (string)PageValueUtility.Instance.SessionValue["CurrentApplication"]; }
            set { PageValueUtility.Instance.SessionValue["CurrentApplication"] = value; }
        }

        /// <summary>
        /// Defaults to Security on first read and stores that default. Setting an empty string
        /// gives unprefixed table names, while null would be replaced by the default again.
        /// </summary>
        public string SecuritySchemaName
        {
            get
            {
                if (PageValueUtility.Instance.SessionValue["SchemaName"] == null)
                    PageValueUtility.Instance.SessionValue["SchemaName"] = "Security";
                return (string)PageValueUtility.Instance.SessionValue["SchemaName"];
            }
            set { PageValueUtility.Instance.SessionValue["SchemaName"] = value; }
        }

        /// <summary>
        /// Replaces each {WhereParamName} token with the session value stored under Name, starting
        /// from the last token. Example: '{WhereParamId}' at 0 ends at 13, so the key is
        /// Substring(11, 13 - 0 - 11) = 'Id'. A missing session value gives a null replacement,
        /// which String.Replace treats as removing the token.
        /// </summary>
        public string ArrangeWhereParameters(string ret)
        {
            int find;
            while ((find = ret.LastIndexOf("{WhereParam", StringComparison.Ordinal)) >= 0)
            {
                for (int i = find; i < ret.Length; i++)
                {
                    if (ret[i] == '}')
                    {
                        string page = ret.Substring(find, i - find + 1);
                        ret = ret.Replace(page, (string)PageValueUtility.Instance.SessionValue[page.Substring(11, i - find - 11)]);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Passes roleName as the role filter and no application, so GetUserRoles lists every
        /// application in which the user holds that role. A CustomIsUserInRole that answers
        /// definitely supplies this list through its out parameter instead.
        /// </summary>
        public string[] GetApplicationsWhereUserIsInRole(string userName, string roleName)
        {
            GetRolesForUser(userName, roleName, null, null, out _, out var isUserInRole, out var applications, roleName);
            return applications;
        }

        /// <summary>
        /// Gives e.g. "Security." so names become Security.Usr_Users; an empty schema name yields
        /// no prefix.
        /// </summary>
        public string GetSchemaPrefix()
        {
            if (!string.IsNullOrEmpty(SecuritySchemaName))
                return SecuritySchemaName + ".";
            return "";
        }

        /// <summary>
        /// Function names are compared with ordinal, case-sensitive equality against the cached
        /// disallowed list.
        /// </summary>
        public bool IsFunctionEnabled(string function, string userName, string applicationName)
        {
            string[] disAllowedFunctions = DisallowedFunctions(userName, applicationName);
            if (StringArrayContains(disAllowedFunctions, function))
                return false;
            return true;
        }

        /// <summary>
        /// Same exact-match rule for menus, against the cached DisallowedMenues list.
        /// </summary>
        public bool IsMenuEnabled(string menu, string userName, string applicationName)
        {
            foreach (string disMenu in DisallowedMenues(userName, applicationName))
                if (disMenu == menu)
                    return false;
            return true;
        }

        /// <summary>
        /// The role Public is granted to every user without any query.
        /// </summary>
        public bool IsUserInRole(string userName, string roleName, string applicationName)
        {
            if (roleName == "Public")
                return true;
            bool isUserInRole;
            // A definite answer from CustomIsUserInRole wins; otherwise the user's role list for
            // the application is searched for an exact match.
            if (GetRolesForUser(userName, roleName, applicationName, null, out var roles, out isUserInRole, out _, null))
                return isUserInRole;
            foreach (string role in roles)
                if (role == roleName)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true when isUserInRole holds a definite answer, taken from retVal or
        /// CustomIsUserInRole, and false when roles was filled instead. Both callers pass null for
        /// retVal, so without the custom delegate the role-list path is taken. roleFilter is
        /// forwarded so applications can be listed for that role.
        /// </summary>
        private bool GetRolesForUser(string userName, string roleName, string applicationName, bool? retVal, out string[] roles, out bool isUserInRole, out string[] applications, string roleFilter)
        {
            roles = null;
            isUserInRole = false;
            applications = null;
            if (CustomIsUserInRole != null)
            {

                retVal = CustomIsUserInRole(userName, roleName, applicationName, out applications);
            }
            if (retVal.HasValue)
            {
                isUserInRole = retVal.Value;
                return true;
            }
            roles = CustomGetUserRoles != null
                ? CustomGetUserRoles(userName, applicationName, roleFilter, out applications)
                : GetUserRoles(userName, applicationName, roleFilter, out applications);
            return false;
        }

        private bool StringArrayContains(IEnumerable<string> functions, string function)
        {
            foreach (string disFunction in functions)
                if (disFunction == function)
                    return true;
            return false;
        }

        /// <summary>
        /// Single shared instance; building it installs the trigger hook on DataBase.
        /// </summary>
        public static PermissionHelper Instance { get; } = new PermissionHelper();

        internal PermissionHelper()
        {
            // Until ConfigureLogging replaces this hook, actions reported through it go straight
            // to the trigger check, and no log row is written.
            DataBase.Instance.ProcessActionIfNeeded = ProcessActionIfNeeded;
        }

        /// <summary>
        /// Receives the log rows when a trigger threshold is reached; stored per session.
        /// </summary>
        public TriggerActionProcessor TriggerActionProcessor
        {
            get { return (TriggerActionProcessor)PageValueUtility.Instance.SessionValue["TriggerActionProcessor"]; }
            set { PageValueUtility.Instance.SessionValue["TriggerActionProcessor"] = value; }
        }

        /// <summary>
        /// Lists the functions the user may not use, computed once per session and user name. The
        /// applicationName of later calls does not change the cached list.
        /// </summary>
        public string[] DisallowedFunctions(string userName, string applicationName)
        {
            if (PageValueUtility.Instance.SessionValue["DisallowedFunctions" + userName] == null)
            {
                string[] disallowedFunctions;
                if (CustomDisallowedFunctions != null)
                    disallowedFunctions = CustomDisallowedFunctions(userName, applicationName);
                else
                {
                    // Without a known application id, because the name is null or not found, the
                    // query drops the application condition and matches the user's memberships in
                    // every application.
                    int? aplId = GetAplId(applicationName);
                    // {0} and {1} are placeholders that SqlCommandCreator fills from the argument
                    // array. The text leaves a parenthesis open for each branch to close, giving
                    // Rls_Id=0 or (user match AND application match).
                    string sql =
                    "SELECT     RDF_RoleDontHasFunctions.RDF_Function FROM         " + GetSchemaPrefix() + "RDF_RoleDontHasFunctions INNER JOIN" +
                                      "                       " + GetSchemaPrefix() + "UHS_UserHasRole ON RDF_RoleDontHasFunctions.Rls_Id = UHS_UserHasRole.Rls_Id AND UHS_UserHasRole.Apl_Id=RDF_RoleDontHasFunctions.Apl_Id INNER JOIN" +
                                      "                       " + GetSchemaPrefix() + "Usr_Users ON UHS_UserHasRole.Usr_Name = Usr_Users.Usr_Name WHERE     RDF_RoleDontHasFunctions.Rls_Id=0 or (Usr_Users.Usr_Name = {0}";
                    if (aplId != null)
                        disallowedFunctions = new SqlCommandCreator().GetStringArrayFromSelect(sql + " AND (UHS_UserHasRole.Apl_Id=({1}) or UHS_UserHasRole.Apl_Id = 0))", new object[]{ userName, aplId });
                    else
                        disallowedFunctions = new SqlCommandCreator().GetStringArrayFromSelect(sql + ")", new object[]{ userName });
                }
                PageValueUtility.Instance.SessionValue["DisallowedFunctions" + userName] = disallowedFunctions;
            }
            return (string[])PageValueUtility.Instance.SessionValue["DisallowedFunctions" + userName];
        }

        /// <summary>
        /// Same caching and query shape as DisallowedFunctions, run over the disallowed-menu table.
        /// </summary>
        public string[] DisallowedMenues(string userName, string applicationName)
        {
            if (PageValueUtility.Instance.SessionValue["DisallowedMenues" + userName] == null)
            {
                string[] disallowedMenues;
                if (CustomDisallowedMenues != null)
                    disallowedMenues = CustomDisallowedMenues(userName, applicationName);
                else
                {
                    int? aplId = GetAplId(applicationName);
                    string sql =
                    "SELECT     RDM_RoleDontHasMenu.RDM_Menu FROM         " + GetSchemaPrefix() + "RDM_RoleDontHasMenu INNER JOIN" +
                                      "                       " + GetSchemaPrefix() + "UHS_UserHasRole ON RDM_RoleDontHasMenu.Rls_Id = UHS_UserHasRole.Rls_Id AND UHS_UserHasRole.Apl_Id=RDM_RoleDontHasMenu.Apl_Id INNER JOIN" +
                                      "                       " + GetSchemaPrefix() + "Usr_Users ON UHS_UserHasRole.Usr_Name = Usr_Users.Usr_Name WHERE     RDM_RoleDontHasMenu.Rls_Id=0 or (Usr_Users.Usr_Name = {0}";
                    if (aplId == null)
                        disallowedMenues = new SqlCommandCreator().GetStringArrayFromSelect(sql + ")", new object[]{ userName});
                    else
                        disallowedMenues = new SqlCommandCreator().GetStringArrayFromSelect(sql + " AND (UHS_UserHasRole.Apl_Id=({1}) or UHS_UserHasRole.Apl_Id = 0))", new object[]{ userName, aplId});
                }
                PageValueUtility.Instance.SessionValue["DisallowedMenues" + userName] = disallowedMenues;
            }
            return (string[])PageValueUtility.Instance.SessionValue["DisallowedMenues" + userName];
        }

        /// <summary>
        /// Writes one web-log row with the current time, the user, action and table, and the
        /// request's REMOTE_ADDR. It then runs the trigger check for that table, whose count
        /// includes this new row.
        /// </summary>
        public void LogAction(string userName, string action, string tableName)
        {
            DbParameter date = ParameterUtility.Instance.GetParameter<DbParameter>("WbL_Date", DbType.AnsiString, DateTime.Now);
            DbParameter usrName = ParameterUtility.Instance.GetParameter<DbParameter>("WbL_UserName", DbType.AnsiString, userName);
            DbParameter act = ParameterUtility.Instance.GetParameter<DbParameter>("WbL_Action", DbType.AnsiString, action);
            DbParameter ip = ParameterUtility.Instance.GetParameter<DbParameter>("WbL_RemoteIp", DbType.AnsiString, HttpContext.Instance.Request.ServerVariables["REMOTE_ADDR"]);
            DbParameter tbl = ParameterUtility.Instance.GetParameter<DbParameter>("WbL_TableName", DbType.AnsiString, tableName);
            // Placeholders in the text are the created parameters' own names, so they match
            // whatever naming ParameterUtility produces.
            string commandText = "INSERT INTO " + GetSchemaPrefix() + "WbL_WebLog(WbL_Date,WbL_UserName,WbL_Action,WbL_RemoteIp,WbL_TableName)VALUES (" + date.ParameterName + " ," + usrName.ParameterName + " ," + act.ParameterName + " ," + ip.ParameterName + " ," + tbl.ParameterName + " )";
            SetUtility.Instance.SetData(commandText, date, usrName, act, ip, tbl);
            ProcessActionIfNeeded(action, tableName);
        }

        /// <summary>
        /// Null for a null name; otherwise the Apl_Id looked up by name, converted to a nullable
        /// integer.
        /// </summary>
        private int? GetAplId(string applicationName)
        {
            if (applicationName == null)
                return null;
            return DbConvert.Instance.ToInt32OrNull(ScalarUtility.Instance.GetScalar<object>("SELECT Apl_Id FROM " + GetSchemaPrefix() + "Apl_Applications where Apl_Name={0}", applicationName));
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: it's becomes
        /// it''s.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the rights query for a user and table and returns its parameters. The default is
        /// a derived table T that unites two sets. One is rights reached through the user's role
        /// memberships, where membership and right share an application that is the named one or 0.
        /// The other is rights of role id 1 for that application or 0, labelled with the given user
        /// name so they pass the user filter.
        /// </summary>
        private string GetSecuritySelect(string userName, string tableName, string applicationName, out DbParameter usrName, out DbParameter tblName, out DbParameter aplName)
        {
            string select;
            if (CustomSecuritySelect != null)
                select = CustomSecuritySelect(userName, applicationName);
            else
            {
                // User and application names are embedded as quoted literals in the default text,
                // hence the escaping; the user name is also bound as a parameter in the WHERE
                // below.
                string safeUserName = EscapeSqlLiteral(userName);
                string safeApplicationName = EscapeSqlLiteral(applicationName);
                select = "SELECT * FROM (SELECT     Usr_Users.Usr_Name, TbR_TableRights.Tbl_Name,  TbR_TableRights.Tbr_OtherTables,  TbR_TableRights.TbR_Where, TbR_TableRights.Tbr_CanInsert,  TbR_TableRights.Tbr_CanUpdate, TbR_TableRights.Tbr_CanDelete, TbR_TableRights.Tbr_UseWhereInIUD, TbR_TableRights.Tbr_LogInsert, TbR_TableRights.Tbr_LogUpdate, TbR_TableRights.Tbr_LogDelete  FROM         " + GetSchemaPrefix() + "Rls_Roles INNER JOIN " +
                         GetSchemaPrefix() + "UHS_UserHasRole ON Rls_Roles.Rls_Id = UHS_UserHasRole.Rls_Id INNER JOIN " +
                         GetSchemaPrefix() + "Usr_Users ON UHS_UserHasRole.Usr_Name = Usr_Users.Usr_Name INNER JOIN " +
                         GetSchemaPrefix() + "TbR_TableRights ON Rls_Roles.Rls_Id = TbR_TableRights.Rls_Id WHERE UHS_UserHasRole.Apl_Id = TbR_TableRights.Apl_Id AND " +
                " (UHS_UserHasRole.Apl_Id = (SELECT Apl_Id FROM " + GetSchemaPrefix() + "Apl_Applications where Apl_Name='" + safeApplicationName + "') or UHS_UserHasRole.Apl_Id = 0) UNION " +
                "SELECT '" + safeUserName + "', Tbl_Name,Tbr_OtherTables, Tbr_Where, TbR_TableRights.Tbr_CanInsert,  TbR_TableRights.Tbr_CanUpdate, TbR_TableRights.Tbr_CanDelete, TbR_TableRights.Tbr_UseWhereInIUD, TbR_TableRights.Tbr_LogInsert, TbR_TableRights.Tbr_LogUpdate, TbR_TableRights.Tbr_LogDelete FROM " + GetSchemaPrefix() + "Tbr_TableRights WHERE Tbr_TableRights.Rls_Id=1 AND (Tbr_TableRights.Apl_Id = (SELECT Apl_Id FROM " + GetSchemaPrefix() + "Apl_Applications where Apl_Name='" + safeApplicationName + "') or Tbr_TableRights.Apl_Id = 0)) T ";
            }
            var parameters = new List<DbParameter>();
            usrName = ParameterUtility.Instance.GetParameter<DbParameter>("Usr_Name", DbType.AnsiString, userName);
            parameters.Add(usrName);
            // With a single parameter, the OR-joined clause is just the user-name condition, which
            // is then ANDed with the table-name condition.
            string where = new SqlCommandCreator().GetWhere(" OR ", parameters.ToArray());
            tblName = CustomGetSecurityParameter != null ? CustomGetSecurityParameter(tableName) : ParameterUtility.Instance.GetParameter<DbParameter>("Tbl_Name", DbType.AnsiString, tableName);
            where = "(" + where + ") AND " + new SqlCommandCreator().GetWhere(tblName);
            // Prefixing the user column with alias T points the condition at the derived table's
            // Usr_Name column.
            select += " WHERE " + where.Replace(usrName.SourceColumn + "=", "T." + usrName.SourceColumn + "=");

            // Created only when an application name is given; callers pass it as a third argument
            // only when it is not null.
            aplName = applicationName != null ? ParameterUtility.Instance.GetParameter<DbParameter>("ApplicationName", DbType.AnsiString, applicationName) : null;
            return select;
        }

        /// <summary>
        /// Returns the user's role names for the application (memberships with its id or with 0),
        /// or for every application when the id is unknown. When roleFilter is given, applications
        /// receives every application name where the user holds that role, by swapping the select
        /// list for an application-name subquery.
        /// </summary>
        private string[] GetUserRoles(string userName, string applicationName, string roleFilter, out string[] applications)
        {
            int? aplId = GetAplId(applicationName);
            var sql =
          "SELECT     Rls_Roles.Rls_Name FROM         " + GetSchemaPrefix() + "UHS_UserHasRole INNER JOIN" +
                            "                       " + GetSchemaPrefix() + "Rls_Roles ON UHS_UserHasRole.Rls_Id = Rls_Roles.Rls_Id INNER JOIN" +
                            "                       " + GetSchemaPrefix() + "Usr_Users ON UHS_UserHasRole.Usr_Name = Usr_Users.Usr_Name WHERE     (Usr_Users.Usr_Name = {0})";
            string[] roles = aplId != null ? new SqlCommandCreator().GetStringArrayFromSelect(sql + " AND (UHS_UserHasRole.Apl_Id=({1}) or UHS_UserHasRole.Apl_Id = 0)", userName, aplId)
                : new SqlCommandCreator().GetStringArrayFromSelect(sql, userName);
            if (!string.IsNullOrEmpty(roleFilter))
                applications = new SqlCommandCreator().GetStringArrayFromSelect(sql.Replace("SELECT     Rls_Roles.Rls_Name", "SELECT     (select apl_Name from "
+ GetSchemaPrefix() + "apl_Applications where apl_id=UHS_UserHasRole.Apl_Id)") + " AND Rls_Roles.Rls_Name ={1}", userName, roleFilter);
            else
                applications = null;
            // An empty result stays empty, so a user with no roles does not get Public from here.
            if (roles.Length > 0)
            {
                var newRoles = new List<string>(roles);
                newRoles.Insert(0, "Public");
                roles = newRoles.ToArray();
            }
            return roles;
        }

        /// <summary>
        /// Uses the first trigger row configured for the table. It loads the table's log rows dated
        /// within WLT_Milliseconds before now and, when their count reaches WLT_Number, passes them
        /// to TriggerActionProcessor. Example: WLT_Number 5 and WLT_Milliseconds 60000 fire once at
        /// least five rows were logged in the last minute. Tables without a trigger row leave dt
        /// null and call nothing.
        /// </summary>
        private void ProcessActionIfNeeded(string action, string tableName)
        {
            DbDataReader logTriggerReader = DataReaderUtility.Instance.GetDataReader("select * from " + GetSchemaPrefix() + "[WLT_WebLogTriggers] where WLT_TableName={0}", tableName);
            DataTable dt = null;
            int num = 0;
            if (logTriggerReader.Read())
            {
                dt = DataTableUtility.Instance.GetDataTableFromSelect(
                        "select * from " + GetSchemaPrefix() + "WbL_WebLog where WbL_TableName={0} and WbL_Date>=dateadd(millisecond,-{1},{2})", CommandType.Text, tableName, logTriggerReader["WLT_Milliseconds"], DateTime.Now);
                string actionToCall = DbConvert.Instance.ToString(logTriggerReader["WLT_ActionToCall"]);
                num = DbConvert.Instance.ToInt32(logTriggerReader["WLT_Number"]);
            }
            logTriggerReader.Close();
            if (dt != null && num <= dt.Rows.Count)
            {
                TriggerActionProcessor.ProcessActionTrigger(action, tableName, dt);
            }
        }

        public string GetDomainFromUserName(ref string userName, bool returnMachineNameIfNoDomain)
        {
            var domain = userName.Contains("\\") ? userName.Split('\\')[0] : returnMachineNameIfNoDomain ? Environment.MachineName : null;
            userName = userName.Contains("\\") ? userName.Split('\\')[1] : userName;
            return domain;
        }
    }

    /// <summary>
    /// Receives the log rows from the trigger check. The base method ignores them, so any behaviour
    /// comes from a subclass placed in PermissionHelper's TriggerActionProcessor property.
    /// </summary>
    public class TriggerActionProcessor
    {
        public virtual void ProcessActionTrigger(string action, string tableName, DataTable actionsToProcess)
        {

        }
    }
}
