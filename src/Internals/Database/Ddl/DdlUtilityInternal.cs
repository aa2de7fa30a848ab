/*
 * Builds DDL text for SQL: a CREATE TABLE statement, and ALTER TABLE statements that add foreign
 * key, primary key and unique constraints. Every table, column and constraint name first goes
 * through RemoveNamePrefix and then DataBase.Instance.PatchIdentifier. Plain identifiers are
 * patched with the arguments 0 and false, and generated constraint names with 3. Nothing is run
 * against the database here; each method only returns the statement string.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;

namespace DataAccessLibrary.Internals.Database.Ddl
{
    internal class DdlUtilityInternal
    {
        private DdlUtilityInternal()
        {
        }

        /// <summary>
        /// The single shared instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static DdlUtilityInternal Instance { get; } = new DdlUtilityInternal();

        /// <summary>
        /// Each field is written through its string conversion, one per line, with a comma after
        /// all but the last. Example: fields a and b give "CREATE TABLE T\n(\n a, \n b\n)", where T
        /// is the patched name. An empty list gives "CREATE TABLE T\n(\n)".
        /// </summary>
        internal string BuildCreateStatementInternal(string tableName, List<TableField> fields)
        {
            var patchedTableName = RemoveNamePrefix(tableName);
            DataBase.Instance.PatchIdentifier(ref patchedTableName, 0, false);
            var result = "CREATE TABLE " + patchedTableName + "\n(\n";
            for (var i = 0; i < fields.Count; i++)
            {
                result = result + " " + fields[i];
                result += i < fields.Count - 1 ? ", \n" : "\n";
            }

            result += ")";

            return result;
        }

        internal string BuildForeignKeyInternal(string tableName, string sourceField, string targetTableName,
            string targetTableField)
        {
            // The constraint name joins the four stripped names with no separator. Example: with
            // prefix removal on, tbl_Order, fld_Cust, tbl_Customer and fld_Id give
            // FK_OrderCustCustomerId before patching. This name is patched with 3 and true, unlike
            // the PK and UN names, which use false.
            var foreignKeyName = "FK_" + RemoveNamePrefix(tableName) + RemoveNamePrefix(sourceField) +
                                 RemoveNamePrefix(targetTableName) + RemoveNamePrefix(targetTableField);
            var patchedTableName = RemoveNamePrefix(tableName);
            var patchedSourceField = RemoveNamePrefix(sourceField);
            var patchedTargetTableName = RemoveNamePrefix(targetTableName);
            var patchedTargetTableField = RemoveNamePrefix(targetTableField);
            DataBase.Instance.PatchIdentifier(ref foreignKeyName, 3, true);
            DataBase.Instance.PatchIdentifier(ref patchedTableName, 0, false);
            DataBase.Instance.PatchIdentifier(ref patchedSourceField, 0, false);
            DataBase.Instance.PatchIdentifier(ref patchedTargetTableName, 0, false);
            DataBase.Instance.PatchIdentifier(ref patchedTargetTableField, 0, false);

            // The source table and field are stripped and patched as the target ones are.
            var result = "ALTER TABLE " + patchedTableName + " ADD CONSTRAINT " + foreignKeyName +
                         " FOREIGN KEY (" + patchedSourceField +
                         ") REFERENCES " + patchedTargetTableName + "(" + patchedTargetTableField + ")";

            return result;
        }

        internal string BuildPrimaryKeyInternal(string tableName, string primaryKeyColumn)
        {
            var patchedTableName = RemoveNamePrefix(tableName);

            DataBase.Instance.PatchIdentifier(ref patchedTableName, 0, false);

            // Built from the raw table name, not from patchedTableName, so the identifier patch
            // applied to the table does not carry into the constraint name.
            var primaryKeyName = "PK_" + RemoveNamePrefix(tableName);

            DataBase.Instance.PatchIdentifier(ref primaryKeyName, 3, false);

            var patchedPrimaryKeyColumn = RemoveNamePrefix(primaryKeyColumn);
            DataBase.Instance.PatchIdentifier(ref patchedPrimaryKeyColumn, 0, false);

            var result = "ALTER TABLE " + patchedTableName + " ADD CONSTRAINT " + primaryKeyName + " PRIMARY KEY (" + patchedPrimaryKeyColumn +
                         ")";

            return result;
        }

        internal string BuildUniqueConstraintInternal(string tableName, string primaryKeyColumns)
        {
            var patchedTableName = RemoveNamePrefix(tableName);
            DataBase.Instance.PatchIdentifier(ref patchedTableName, 0, false);

            // The column list must separate names with exactly ", ". The prefix is stripped once
            // from the joined text, so only its first underscore goes. Example: table t_Person
            // with columns "c_First, c_Last" gives Personc_Firstc_Last, and the name
            // UN_Personc_Firstc_Last.
            var uniqueKeyName = "UN_" + RemoveNamePrefix(tableName + primaryKeyColumns.Replace(", ", ""));

            DataBase.Instance.PatchIdentifier(ref uniqueKeyName, 3, false);

            // Each column is stripped and patched on its own.
            var uniqueKeyColumns = string.Join(", ", Array.ConvertAll(primaryKeyColumns.Split(new[] { ", " }, StringSplitOptions.None), column =>
            {
                var patchedColumn = RemoveNamePrefix(column);
                DataBase.Instance.PatchIdentifier(ref patchedColumn, 0, false);
                return patchedColumn;
            }));
            var result = "ALTER TABLE " + patchedTableName + " ADD CONSTRAINT " + uniqueKeyName + " UNIQUE (" + uniqueKeyColumns +
                         ")";
            return result;
        }

        /// <summary>
        /// DoRemovePrefix is read from a fresh DdlUtility on each call. When it is on, everything
        /// up to and including the first underscore is cut, so tbl_Order_Item becomes Order_Item.
        /// Names without an underscore pass unchanged. When it is off, the input is returned as is.
        /// </summary>
        internal string RemoveNamePrefix(string tableNameOrField)
        {
            var result = tableNameOrField;
            if (new DdlUtility().DoRemovePrefix && tableNameOrField.Contains("_"))
            {
                result = result.Substring(result.IndexOf("_", StringComparison.Ordinal) + 1);
            }

            return result;
        }
    }
}
