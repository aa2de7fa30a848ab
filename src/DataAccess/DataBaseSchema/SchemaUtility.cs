/*
 * Reads table schemas from INFORMATION_SCHEMA and caches one TableMetadata per table. The checks
 * and GetSchema go through SchemaMetadata.Find, which builds a cache key from the unquoted,
 * lower-cased name. On a miss, Find calls TableMetadata.Load, which runs a catalogue query for the
 * table and its columns. It then reads types and identity from a schema-only reader and takes the
 * keys from the constraint views. Only tables that are found are cached, so each lookup of a
 * missing table queries the database again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using CoreLibrary.Conversion;
using DataAccessLibrary.Utility.Base.WebForms;

namespace DataAccessLibrary.DataAccess.DataBaseSchema
{
    /// <summary>
    /// The live schema of the tables, read from INFORMATION_SCHEMA and kept in the cache until it
    /// is cleared. Tables are named plain, as schema.table or delimited; names compare without
    /// case, as SQL Server compares them.
    /// </summary>
    public class SchemaUtility
    {
        internal SchemaUtility()
        {
        }

        public static SchemaUtility Instance { get; } = new SchemaUtility();

        public SchemaMetadata Metadata { get; } = new SchemaMetadata();

        public void Clear()
        {
            // This empties the whole cache, not only the "SchemaUtility-" entries; each table is
            // loaded again on its next lookup.
            HttpContext.Instance.Cache.Clear();
        }

        public bool CheckTableExistance(string tableName)
        {
            // Uses Find rather than the indexer, so a missing table gives false instead of an
            // exception.
            return Metadata.Find(tableName) != null;
        }

        public bool CheckPrimaryKeyExistance(string tableName)
        {
            TableMetadata table = Metadata.Find(tableName);
            // A table without a PRIMARY KEY constraint has an empty array here and gives false.
            return table != null && table.PrimaryKeys.Length > 0;
        }

        public bool CheckUniqueKeyExistance(string tableName, string fieldName)
        {
            TableMetadata table = Metadata.Find(tableName);
            // UniqueKeys merges all UNIQUE constraints, so a column counts even when it is one
            // part of a multi-column constraint.
            return table != null && table.UniqueKeys.Contains(fieldName, StringComparer.OrdinalIgnoreCase);
        }

        public bool CheckForeignKeyExistance(string tableName, string foreignKeyName)
        {
            TableMetadata table = Metadata.Find(tableName);
            // This is not cached and queries on each call. Schema and table come from the
            // catalogue row, and the constraint name is trimmed and stripped of brackets and
            // quotes before the comparison.
            return table != null && DbConvert.Instance.ToInt32(ScalarUtility.Instance.GetScalar<object>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'FOREIGN KEY' AND TABLE_SCHEMA = {0} AND TABLE_NAME = {1} AND CONSTRAINT_NAME = {2}",
                table.SchemaName, table.TableName, Unquote(foreignKeyName.Trim()))) > 0;
        }

        /// <summary>
        /// Captures the first word after TABLE or REFERENCES, up to whitespace or "(". In "ALTER
        /// TABLE [dbo].[Book] ... REFERENCES [Author](Author_ID)" the first match is
        /// "[dbo].[Book]".
        /// </summary>
        private static readonly Regex StatementTable = new Regex(@"\b(?:table|references)\s+([^\s(]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The index in tableNames of the table that the DDL statement names after TABLE or
        /// REFERENCES; -1 when it is not listed, or there is no list.
        /// </summary>
        public int SearchTableName(List<string> tableNames, string statement)
        {
            // A null statement is matched as empty text, so it gives -1.
            Match match = StatementTable.Match(statement ?? "");
            if (tableNames == null || !match.Success)
            {
                return -1;
            }
            string name = Unquote(match.Groups[1].Value);
            // "[dbo].[Book]" becomes "dbo.Book", and an entry matches either that or just "Book",
            // ignoring case. An entry "sales.Book" does not match, and the first matching index
            // wins.
            return tableNames.FindIndex(t => string.Equals(Unquote(t), name, StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(Unquote(t), name.Substring(name.LastIndexOf('.') + 1), StringComparison.OrdinalIgnoreCase));
        }

        public void GetSchema(string tableName, out string[] fieldNames, out Type[] fieldTypes, out string[] primaryKeys, out int[] columnSizes, out string[] uniqueKeys, out bool[] allowNulls, out bool[] isIdentity)
        {
            // The indexer throws for a table that does not exist.
            TableMetadata table = Metadata[tableName];
            fieldNames = table.FieldNames;
            // The lists are copied into new arrays and FieldNames is already a clone, but
            // primaryKeys and uniqueKeys are the cached arrays themselves.
            fieldTypes = table.FieldTypes.ToArray();
            primaryKeys = table.PrimaryKeys;
            columnSizes = table.ColumnSizes.ToArray();
            uniqueKeys = table.UniqueKeys;
            allowNulls = table.AllowNulls.ToArray();
            isIdentity = table.IsIdentity.ToArray();
        }

        internal static string Unquote(string name)
        {
            // Removes every bracket and double quote wherever it occurs, so "[dbo].[Book]" becomes
            // "dbo.Book".
            return name.Replace("[", "").Replace("]", "").Replace("\"", "");
        }
    }

    /// <summary>
    /// The tables' metadata by name, loaded on first use.
    /// </summary>
    public class SchemaMetadata
    {
        internal SchemaMetadata()
        {
        }

        public TableMetadata this[string tableName]
        {
            get
            {
                TableMetadata table = Find(tableName);
                if (table == null)
                {
                    // The exception is the one ExceptionThrower.CreateException builds, carrying
                    // the table name.
                    throw new global::DataAccessLibrary.Utility.HelperClasses.ExceptionThrower().CreateException("Missing table " + tableName);
                }
                return table;
            }
        }

        internal TableMetadata Find(string tableName)
        {
            // "[dbo].[Book]" and "DBO.book" share the key "SchemaUtility-dbo.book", but plain
            // "Book" gives "SchemaUtility-book", so the same table can be cached under two keys.
            string key = "SchemaUtility-" + SchemaUtility.Unquote(tableName).ToLowerInvariant();
            if (HttpContext.Instance.Cache[key] is TableMetadata cached)
            {
                return cached;
            }
            // Load receives the name with its case kept; only the cache key is lower-cased.
            TableMetadata table = TableMetadata.Load(SchemaUtility.Unquote(tableName));
            if (table != null)
            {
                // A null result is not stored, so a table created later is found without clearing
                // the cache.
                HttpContext.Instance.Cache[key] = table;
            }
            return table;
        }
    }

    /// <summary>
    /// One table's columns (names, .NET types, sizes, nullability, identity) and keys.
    /// </summary>
    public class TableMetadata
    {
        private string[] fieldNames;

        internal string SchemaName { get; private set; }

        internal string TableName { get; private set; }

        /// <summary>
        /// A copy: callers may change it.
        /// </summary>
        public string[] FieldNames
        {
            get { return (string[])fieldNames.Clone(); }
        }

        public string[] PrimaryKeys { get; private set; }

        public string[] UniqueKeys { get; private set; }

        public Dictionary<string, Type> FieldType { get; } = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, int> ColumnSize { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal List<Type> FieldTypes { get; } = new List<Type>();

        internal List<int> ColumnSizes { get; } = new List<int>();

        internal List<bool> AllowNulls { get; } = new List<bool>();

        internal List<bool> IsIdentity { get; } = new List<bool>();

        internal static TableMetadata Load(string name)
        {
            // "db.dbo.Book" gives schema "db.dbo", which the third step trims to "dbo", and table
            // "Book"; "Book" alone gives a null schema.
            string schema = name.Contains(".") ? name.Substring(0, name.LastIndexOf('.')) : null;
            string table = name.Substring(name.LastIndexOf('.') + 1);
            schema = schema?.Substring(schema.LastIndexOf('.') + 1);
            // Without a schema the name matches in any schema, and ORDER BY TABLE_SCHEMA makes the
            // alphabetically first schema win; "Book" in both dbo and sales resolves to dbo.
            DataTable found = DataTableUtility.Instance.GetDataTableFromSelect(
                "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = {0}" + (schema == null ? "" : " AND TABLE_SCHEMA = {1}") + " ORDER BY TABLE_SCHEMA",
                table, schema);
            // With no row the result is null, which Find leaves out of the cache.
            if (found.Rows.Count == 0)
            {
                return null;
            }
            var metadata = new TableMetadata { SchemaName = (string)found.Rows[0][0], TableName = (string)found.Rows[0][1] };
            var columnNames = new List<string>();
            foreach (DataRow column in DataTableUtility.Instance.GetDataTableFromSelect(
                         "SELECT COLUMN_NAME, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = {0} AND TABLE_NAME = {1} ORDER BY ORDINAL_POSITION",
                         metadata.SchemaName, metadata.TableName).Rows)
            {
                columnNames.Add(DbConvert.Instance.ToString(column[0]));
                // Columns without a character length have NULL here, which DbConvert turns into 0.
                metadata.ColumnSizes.Add(DbConvert.Instance.ToInt32(column[1]));
                // IS_NULLABLE holds "YES" or "NO".
                metadata.AllowNulls.Add(string.Equals(DbConvert.Instance.ToString(column[2]), "YES", StringComparison.OrdinalIgnoreCase));
            }
            string delimitedName = NameCleaner.Instance.PatchNamePutDelimiters(metadata.SchemaName + "." + metadata.TableName);
            // WHERE 1=0 returns no rows; the reader exists only to describe the columns, and the 0
            // it returns is ignored.
            ParameterUtility.Instance.Execute("SELECT * FROM " + delimitedName + " WHERE 1=0", CommandType.Text, null, command =>
            {
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    DataTable schemaTable = reader.GetSchemaTable();
                    metadata.fieldNames = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // The catalogue gives the names as the table declares them.
                        metadata.fieldNames[i] = i < columnNames.Count ? columnNames[i] : reader.GetName(i);
                        metadata.FieldTypes.Add(reader.GetFieldType(i));
                        // False when the schema table has no IsAutoIncrement column or its value
                        // is not a bool.
                        metadata.IsIdentity.Add(schemaTable.Columns.Contains("IsAutoIncrement") && schemaTable.Rows[i]["IsAutoIncrement"] is bool identity && identity);
                        // These dictionaries ignore case, so "book_id" finds "Book_ID".
                        metadata.FieldType[metadata.fieldNames[i]] = metadata.FieldTypes[i];
                        metadata.ColumnSize[metadata.fieldNames[i]] = metadata.ColumnSizes[i];
                    }
                }
                return 0;
            });
            // Rows of every constraint type come back here, and KeyColumns picks out the type it
            // needs.
            DataTable keys = DataTableUtility.Instance.GetDataTableFromSelect(
                "SELECT K.COLUMN_NAME, C.CONSTRAINT_TYPE FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS C JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE K " +
                "ON C.CONSTRAINT_NAME = K.CONSTRAINT_NAME AND C.CONSTRAINT_SCHEMA = K.CONSTRAINT_SCHEMA " +
                "WHERE C.TABLE_SCHEMA = {0} AND C.TABLE_NAME = {1} ORDER BY K.ORDINAL_POSITION", metadata.SchemaName, metadata.TableName);
            // This must run after the reader step, because KeyColumns maps key columns onto
            // fieldNames.
            metadata.PrimaryKeys = KeyColumns(keys, "PRIMARY KEY", metadata.fieldNames);
            metadata.UniqueKeys = KeyColumns(keys, "UNIQUE", metadata.fieldNames);
            return metadata;
        }

        private static string[] KeyColumns(DataTable keys, string constraintType, string[] fieldNames)
        {
            // Each key column takes the spelling of the matching field, falling back to the
            // catalogue's name. Distinct keeps a column that appears in two constraints of the
            // same type only once.
            return keys.Rows.Cast<DataRow>()
                .Where(r => string.Equals(DbConvert.Instance.ToString(r[1]), constraintType, StringComparison.OrdinalIgnoreCase))
                .Select(r => fieldNames.FirstOrDefault(f => string.Equals(f, DbConvert.Instance.ToString(r[0]), StringComparison.OrdinalIgnoreCase)) ?? DbConvert.Instance.ToString(r[0]))
                .Distinct().ToArray();
        }
    }
}
