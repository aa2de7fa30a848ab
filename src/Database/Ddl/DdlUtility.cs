/*
 * Builds DDL text for tables, primary and foreign keys and unique constraints by forwarding to an
 * internal builder, and keeps a per-session switch for prefix removal. The statement text itself
 * comes from the internal builder; this class only adapts argument types and exposes a fixed
 * statement separator.
 */
using System.Collections.Generic;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Internals.Database.Ddl;
using DataAccessLibrary.Utility.Base.WebForms;
using CoreLibrary.Conversion;

namespace DataAccessLibrary.Database.Ddl
{
    public class DdlUtility
    {
        internal DdlUtility()
        {
        }

		public static DdlUtility Instance { get; } = new DdlUtility();

        public bool DoRemovePrefix
        {
            // The flag lives in the web session, so each session keeps its own value, and the
            // stored object is converted through DbConvert on every read.
            get { return DbConvert.Instance.ToBoolean(HttpContext.Instance.Session["DoRemovePrefix"]); }
            set { HttpContext.Instance.Session["DoRemovePrefix"] = value; }
        }

        public string StatementSeparator
        {
            get { return ";"; }
        }

        public string BuildCreateStatement(string tableName, List<TableField> fields)
        {
            return DdlUtilityInternal.Instance.BuildCreateStatementInternal(tableName, fields);
        }

        public string BuildCreateStatement(string tableName, TableField[] fields)
        {
            // The array is copied into a new List so both overloads share one builder method.
            return DdlUtilityInternal.Instance.BuildCreateStatementInternal(tableName, new List<TableField>(fields));
        }

        public string BuildForeignKey(string tableName, string sourceField, string targetTableName,
            string targetTableField)
        {
            return DdlUtilityInternal.Instance.BuildForeignKeyInternal(tableName, sourceField, targetTableName,
                targetTableField);
        }

        public string BuildPrimaryKey(string tableName, string primaryKeyColumn)
        {
            return DdlUtilityInternal.Instance.BuildPrimaryKeyInternal(tableName, primaryKeyColumn);
        }

        public string BuildUniqueConstraint(string tableName, string primaryKeyColumn)
        {
            return DdlUtilityInternal.Instance.BuildUniqueConstraintInternal(tableName, primaryKeyColumn);
        }
    }
}
