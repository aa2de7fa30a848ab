/*
 * Builds a SQL Server script that drops a database if master.sys.sysdatabases lists it, then
 * creates it again. Each statement ends with the batch utility's short separator.
 */
using System;
using System.Linq;
using System.Text;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.DataAccess;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class SqlClientUtility
    {
		public static SqlClientUtility Instance { get; } = new SqlClientUtility() ;

        internal SqlClientUtility(){}

        public string BuildCreateDatabaseScript(string databaseNameToCreate)
        {
            // The name used as a string literal has its single quotes doubled: O'Brien becomes
            // O''Brien. A null name stays null.
            string literalName = databaseNameToCreate?.Replace("'", "''");
            // The drop uses the configured delimiters, but the create always uses brackets, so the
            // end delimiter is escaped separately for each: a]b becomes a]]b inside brackets.
            string delimitedName = EscapeIdentifier(databaseNameToCreate, DataBase.Instance.EndDelimiter);
            string bracketedName = EscapeIdentifier(databaseNameToCreate, "]");
            StringBuilder scriptToBuild = new StringBuilder();
            scriptToBuild.AppendFormat("if (select count(*) from master.sys.sysdatabases where name='{0}')>0 \n\t drop database " + DataBase.Instance.BeginDelimiter + "{1}" + DataBase.Instance.EndDelimiter+new BatchDataBaseUtility().ShortSeparatorString + "\n", literalName, delimitedName);
            scriptToBuild.Append("create database [" + bracketedName+ "]" + new BatchDataBaseUtility().ShortSeparatorString);
            return scriptToBuild.ToString();
        }

        /// <summary>
        /// Doubles each occurrence of the end delimiter inside the name. A null or empty name, or
        /// an empty delimiter, returns the name unchanged.
        /// </summary>
        private static string EscapeIdentifier(string name, string endDelimiter)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(endDelimiter))
            {
                return name;
            }
            return name.Replace(endDelimiter, endDelimiter + endDelimiter);
        }
    }
}
