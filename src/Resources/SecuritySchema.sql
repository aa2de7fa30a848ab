-- The security schema that PermissionHelper reads under SecuritySchemaName ("Security" unless
-- set): users, roles per application, table rights with row filters and audit flags, disallowed
-- functions and menus, the audit log and its triggers. Only the columns the library uses.
CREATE SCHEMA Security
GO
CREATE TABLE Security.Apl_Applications (Apl_Id int NOT NULL PRIMARY KEY, Apl_Name varchar(100) NOT NULL)
GO
CREATE TABLE Security.Rls_Roles (Rls_Id int NOT NULL PRIMARY KEY, Rls_Name varchar(100) NOT NULL)
GO
CREATE TABLE Security.Usr_Users (Usr_Name varchar(100) NOT NULL PRIMARY KEY)
GO
CREATE TABLE Security.UHS_UserHasRole (Usr_Name varchar(100) NOT NULL REFERENCES Security.Usr_Users (Usr_Name), Rls_Id int NOT NULL REFERENCES Security.Rls_Roles (Rls_Id), Apl_Id int NOT NULL, PRIMARY KEY (Usr_Name, Rls_Id, Apl_Id))
GO
CREATE TABLE Security.TbR_TableRights (Rls_Id int NOT NULL REFERENCES Security.Rls_Roles (Rls_Id), Apl_Id int NOT NULL, Tbl_Name varchar(128) NOT NULL, Tbr_OtherTables varchar(1000) NULL, TbR_Where varchar(1000) NULL, Tbr_CanInsert varchar(1000) NULL, Tbr_CanUpdate varchar(1000) NULL, Tbr_CanDelete varchar(1000) NULL, Tbr_UseWhereInIUD bit NOT NULL DEFAULT 0, Tbr_LogInsert varchar(10) NULL, Tbr_LogUpdate varchar(10) NULL, Tbr_LogDelete varchar(10) NULL, PRIMARY KEY (Rls_Id, Apl_Id, Tbl_Name))
GO
CREATE TABLE Security.RDF_RoleDontHasFunctions (Rls_Id int NOT NULL, Apl_Id int NOT NULL, RDF_Function varchar(100) NOT NULL, PRIMARY KEY (Rls_Id, Apl_Id, RDF_Function))
GO
CREATE TABLE Security.RDM_RoleDontHasMenu (Rls_Id int NOT NULL, Apl_Id int NOT NULL, RDM_Menu varchar(100) NOT NULL, PRIMARY KEY (Rls_Id, Apl_Id, RDM_Menu))
GO
CREATE TABLE Security.WbL_WebLog (WbL_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, WbL_Date datetime NOT NULL, WbL_UserName varchar(100) NULL, WbL_Action varchar(20) NOT NULL, WbL_RemoteIp varchar(50) NULL, WbL_TableName varchar(128) NOT NULL)
GO
CREATE TABLE Security.WLT_WebLogTriggers (WLT_TableName varchar(128) NOT NULL PRIMARY KEY, WLT_Milliseconds int NOT NULL, WLT_Number int NOT NULL, WLT_ActionToCall varchar(100) NULL)
GO
