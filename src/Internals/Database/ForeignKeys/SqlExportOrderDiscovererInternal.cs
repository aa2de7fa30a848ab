/*
 * Discovers the tables of a SQL Server database and the foreign key links among them. It orders
 * the tables so that each comes after the tables it references (for export) or after the tables
 * that reference it (for drop). All queries are read from SqlSelectsField under the current
 * DataBase.Instance.ProviderName. Initialize, run once by the singleton's constructor, registers
 * them for System.Data.SqlClient only. The queries compare schema-qualified names of the form
 * schema.name against their {0} placeholder, so table names passed in must take that form. Tables
 * travel as tuples of a name and its primary key columns from SchemaUtility metadata.
 */
using System.Collections.Generic;
using System.Data;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Database.ForeignKeys;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.DataAccess.Utility;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Internals.Database.ForeignKeys
{
    internal class SqlExportOrderDiscovererInternal
    {
        /// <summary>
        /// Query sets keyed by provider name; looking up a provider that was not registered throws
        /// KeyNotFoundException.
        /// </summary>
        internal Dictionary<string, SqlSelects> SqlSelectsField = new Dictionary<string, SqlSelects>();

        private SqlExportOrderDiscovererInternal()
        {
            Initialize();
        }

        public static SqlExportOrderDiscovererInternal Instance { get; } =
            new SqlExportOrderDiscovererInternal();

        /// <summary>
        /// Lists every base table and pairs it with its primary key columns; the query takes no
        /// arguments.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetAllTables()
        {
            var sqlCommandCreator = new SqlCommandCreator();
            var selectAllTables = SqlSelectsField[DataBase.Instance.ProviderName].SelectAllTables;
            var tableNames = sqlCommandCreator.GetStringArrayFromSelect(selectAllTables, new object[0]);
            var allTables = new List<WritableTuplet<string, string[]>>();
            for (var i = 0; i < tableNames.Length; i++)
            {
                allTables.Add(WritableTuplet<string, string[]>.Create(tableNames[i],
                    SchemaUtility.Instance.Metadata[tableNames[i]].PrimaryKeys));
            }

            return allTables.ToArray();
        }

        /// <summary>
        /// Builds one DataTable of constraint column usage for all foreign keys of the table. The
        /// primary or unique constraint that each foreign key points at is looked up first, for all
        /// keys, before any rows are loaded.
        /// </summary>
        internal DataTable GetForeignKeysInternal(string tableName)
        {
            var selectForeignKeysTable = SqlSelectsField[DataBase.Instance.ProviderName].SelectGetForeignKeys;
            var fkConstraintUsageTable = new DataTable();

            var fkConstraints = new SqlCommandCreator().GetStringArrayFromSelect(selectForeignKeysTable,
                tableName);

            var pkConstraints = new string[fkConstraints.Length];
            for (var i = 0; i < fkConstraints.Length; i++)
            {
                pkConstraints[i] = (string) ScalarUtility.Instance.GetScalar<object>(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectGetAssociatedPrimaryKeys,
                    fkConstraints[i]);
            }

            for (var i = 0; i < fkConstraints.Length; i++)
            {
                var reader = DataReaderUtility.Instance.GetDataReader(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectConstraintColumnUsageWithData,
                    fkConstraints[i]);
                // Rows for this foreign key start at count, which is the row total before Load
                // appends them.
                var count = fkConstraintUsageTable.Rows.Count;
                fkConstraintUsageTable.Load(reader);
                reader.Close();
                // Load can mark columns read-only from the reader's schema, so columns 0 and 3 are
                // made writable for the loop below to overwrite.
                fkConstraintUsageTable.Columns[0].ReadOnly = false;
                fkConstraintUsageTable.Columns[3].ReadOnly = false;

                reader = DataReaderUtility.Instance.GetDataReader(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectConstraintColumnUsageWithData,
                    pkConstraints[i]);
                // The j-th row read for the referenced constraint fills columns 0 and 3 of the
                // j-th row loaded for the foreign key, taking values from its first two columns.
                // Both results must therefore list the same number of key columns in matching
                // order.
                var j = 0;
                while (reader.Read())
                {
                    fkConstraintUsageTable.Rows[count + j][0] = reader[0];
                    fkConstraintUsageTable.Rows[count + j][3] = reader[1];
                    j++;
                }

                reader.Close();
            }

            return fkConstraintUsageTable;
        }

        /// <summary>
        /// Returns the first two columns of each row as string pairs; the using declaration closes
        /// the reader when the method exits.
        /// </summary>
        internal WritableTuplet<string, string>[] GetForeignKeysReferencingTableInternal(string tableName)
        {
            using var reader =
                DataReaderUtility.Instance.GetDataReader(
                    SqlSelectsField[DataBase.Instance.ProviderName]
                        .SelectForeignKeysReferencingTable,
                    tableName);
            var tables = new List<WritableTuplet<string, string>>();
            while (reader.Read())
            {
                tables.Add(WritableTuplet<string, string>.Create((string) reader[0], (string) reader[1]));
            }

            return tables.ToArray();
        }

        /// <summary>
        /// Takes the drop order from the public SqlExportOrderDiscoverer and rewrites each name in
        /// place, with delimiters added by NameCleaner.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetPatchedTableNamesInRightOrderForDropInternal()
        {
            var tables = new SqlExportOrderDiscoverer().GetTablesInRightOrderForDrop();
            PatchTableNames(tables);
            return tables;
        }

        internal WritableTuplet<string, string[]>[] GetPatchedTableNamesInRightOrderForExportInternal()
        {
            var tables = new SqlExportOrderDiscoverer().GetTablesInRightOrderForExport();
            PatchTableNames(tables);
            return tables;
        }

        /// <summary>
        /// Returns one entry per table found by the referenced-tables query, each with its primary
        /// keys.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetReferencedTablesInternal(string tableToAnalyze)
        {
            var tables =
                new SqlCommandCreator().GetStringArrayFromSelect(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectTablesReferencedByTable,
                    tableToAnalyze);
            var referencedTables = new WritableTuplet<string, string[]>[tables.Length];
            for (var i = 0; i < tables.Length; i++)
            {
                referencedTables[i] = WritableTuplet<string, string[]>.Create(tables[i],
                    SchemaUtility.Instance.Metadata[tables[i]].PrimaryKeys);
            }

            return referencedTables;
        }

        /// <summary>
        /// Walks every primary key and unique constraint of the table and collects the tables whose
        /// foreign keys target it. A table referencing several of those constraints appears once
        /// per constraint, and a self-referencing table lists itself.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetReferencingTablesInternal(string tableToAnalyze)
        {
            var referencingTables = new List<WritableTuplet<string, string[]>>();
            var constraints =
                new SqlCommandCreator().GetStringArrayFromSelect(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectUniqueConstraintsByTableName,
                    tableToAnalyze);
            foreach (var constraint in constraints)
            {
                var tables = new SqlCommandCreator().GetStringArrayFromSelect(
                    SqlSelectsField[DataBase.Instance.ProviderName].SelectTableReferencingGivenUniqueConstraintName,
                    constraint);
                for (var i = 0; i < tables.Length; i++)
                {
                    referencingTables.Add(WritableTuplet<string, string[]>.Create(tables[i],
                        SchemaUtility.Instance.Metadata[tables[i]].PrimaryKeys));
                }
            }

            return referencingTables.ToArray();
        }

        /// <summary>
        /// Only checks that the current provider has registered queries, throwing the "Provider not
        /// Supported" exception if not, and then returns a new discoverer.
        /// </summary>
        internal SqlExportOrderDiscoverer GetSqlExportOrderDiscoverer()
        {
            var discoverer = new SqlExportOrderDiscoverer();
            using (var providerNames = SqlSelectsField.Keys.GetEnumerator())
            {
                var found = false;
                while (providerNames.MoveNext())
                {
                    if (providerNames.Current != DataBase.Instance.ProviderName)
                        continue;
                    found = true;
                    break;
                }

                if (!found)
                    throw new ExceptionThrower().CreateException("Provider not Supported");
            }

            return discoverer;
        }

        /// <summary>
        /// Each pass scans the remaining tables, moves the first one that can be dropped to
        /// finalResult, and then restarts the scan. A table qualifies when nothing references it,
        /// or when every referencing table is either itself or already in finalResult. Example: if
        /// B has a foreign key to A, then A waits on B. B goes first, and A follows on the next
        /// pass, giving B, A.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetTablesInRightOrderForDropInternal()
        {
            var allTables = new List<WritableTuplet<string, string[]>>();
            var finalResult = new List<WritableTuplet<string, string[]>>();

            allTables.AddRange(GetAllTables());
            List<WritableTuplet<string, string[]>> tablesToWaitFor = null;
            // The loop ends only if each pass places a table, which requires the references to
            // form no cycle other than a table referencing itself.
            while (allTables.Count > 0)
            {
                for (var i = 0; i < allTables.Count; i++)
                {
                    var referencingTables = GetReferencingTablesInternal(allTables[i].Item1);
                    var toAdd = false;
                    if (referencingTables == null || referencingTables.Length == 0)
                    {
                        toAdd = true;
                    }
                    else
                    {
                        tablesToWaitFor =
                            new List<WritableTuplet<string, string[]>>(referencingTables);
                    }

                    if (!toAdd)
                    {
                        // Entries that are the table itself or already placed are removed, and the
                        // table qualifies when the list empties. Removing an entry shifts later
                        // entries down, so j steps back to revisit the same index.
                        for (var j = 0; j < tablesToWaitFor.Count; j++)
                        {
                            if (tablesToWaitFor[j].Item1 != allTables[i].Item1 &&
                                !finalResult.Contains(tablesToWaitFor[j]))
                                continue;
                            tablesToWaitFor.RemoveAt(j);
                            j--;
                            if (tablesToWaitFor.Count != 0)
                                continue;
                            toAdd = true;
                            break;
                        }
                    }

                    if (!toAdd)
                        continue;
                    // The break restarts the scan from index 0, because RemoveAt has shifted the
                    // list under i.
                    finalResult.Add(allTables[i]);
                    allTables.RemoveAt(i);
                    break;
                }
            }

            return finalResult.ToArray();
        }

        /// <summary>
        /// Uses the same placement loop as the drop order, but here a table waits on the tables it
        /// references, so referenced tables come first. With B referencing A, the order is A, B.
        /// </summary>
        internal WritableTuplet<string, string[]>[] GetTablesInRightOrderForExportInternal()
        {
            var allTables = new List<WritableTuplet<string, string[]>>();
            var finalResult = new List<WritableTuplet<string, string[]>>();

            allTables.AddRange(GetAllTables());
            while (allTables.Count > 0)
            {
                List<WritableTuplet<string, string[]>> tablesToWaitFor = null;
                for (var i = 0; i < allTables.Count; i++)
                {
                    var referencedTables = GetReferencedTablesInternal(allTables[i].Item1);
                    var toAdd = false;
                    if (referencedTables == null || referencedTables.Length == 0)
                    {
                        toAdd = true;
                    }
                    else
                    {
                        tablesToWaitFor =
                            new List<WritableTuplet<string, string[]>>(referencedTables);
                    }

                    if (!toAdd)
                    {
                        for (var j = 0; j < tablesToWaitFor.Count; j++)
                        {
                            if (tablesToWaitFor[j].Item1 != allTables[i].Item1 &&
                                !finalResult.Contains(tablesToWaitFor[j]))
                                continue;
                            tablesToWaitFor.RemoveAt(j);
                            j--;
                            if (tablesToWaitFor.Count != 0)
                                continue;
                            toAdd = true;
                            break;
                        }
                    }

                    if (!toAdd)
                        continue;
                    finalResult.Add(allTables[i]);
                    allTables.RemoveAt(i);
                    break;
                }
            }

            return finalResult.ToArray();
        }

        /// <summary>
        /// Registers the SQL Server query set over the INFORMATION_SCHEMA views; every query has
        /// one {0} placeholder except the all-tables query. The constructor already calls this, and
        /// a second call throws because Dictionary.Add rejects the existing key.
        /// </summary>
        internal void Initialize()
        {
            SqlSelectsField.Add("System.Data.SqlClient",
                new SqlSelects(
                    "SELECT CONSTRAINT_SCHEMA+'.'+CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS where (CONSTRAINT_TYPE='Primary Key' or CONSTRAINT_TYPE='UNIQUE') and TABLE_SCHEMA+'.'+TABLE_NAME={0}",
                    "SELECT b.TABLE_SCHEMA+'.'+b.TABLE_NAME  FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS a join INFORMATION_SCHEMA.TABLE_CONSTRAINTS b on a.CONSTRAINT_SCHEMA+'.'+ a.CONSTRAINT_NAME=b.CONSTRAINT_SCHEMA+'.'+b.CONSTRAINT_NAME where a.UNIQUE_CONSTRAINT_SCHEMA+'.'+ a.UNIQUE_CONSTRAINT_NAME={0}",
                    "SELECT TABLE_SCHEMA+'.'+TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where table_type='base table'",
                    "SELECT '' + c.TABLE_SCHEMA + '.' + c.TABLE_NAME + '' FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS a INNER JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS b ON '' + b.CONSTRAINT_SCHEMA + '.' + b.CONSTRAINT_NAME + '' = '' + a.CONSTRAINT_SCHEMA + '.' + a.CONSTRAINT_NAME + '' INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS c ON '' + b.UNIQUE_CONSTRAINT_SCHEMA + '.' + b.UNIQUE_CONSTRAINT_NAME + '' = '' + c.CONSTRAINT_SCHEMA + '.' + c.CONSTRAINT_NAME + '' WHERE     (a.CONSTRAINT_TYPE = 'foreign key') AND ('' + a.TABLE_SCHEMA + '.' + a.TABLE_NAME + '' = {0}) AND (c.CONSTRAINT_TYPE = 'primary key' OR c.CONSTRAINT_TYPE = 'unique')",
                    "SELECT A.ForeignKeyConstraint, A.UniqueConstraint FROM (SELECT '' + CONSTRAINT_SCHEMA + '.' + CONSTRAINT_NAME + '' AS ForeignKeyConstraint, '' + UNIQUE_CONSTRAINT_SCHEMA + '.' + UNIQUE_CONSTRAINT_NAME + '' AS UniqueConstraint FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS) AS A INNER JOIN (SELECT '' + CONSTRAINT_SCHEMA + '.' + CONSTRAINT_NAME + '' AS ForeignKeyConstraint FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE (TABLE_SCHEMA + '.' + TABLE_NAME = {0})) AS b ON A.UniqueConstraint = b.ForeignKeyConstraint ",
                    "select COLUMN_NAME from INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE where CONSTRAINT_SCHEMA+'.'+CONSTRAINT_NAME={0}",
                    "select TABLE_CONSTRAINTS.TABLE_SCHEMA+'.'+TABLE_CONSTRAINTS.TABLE_NAME from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_SCHEMA+'.'+CONSTRAINT_NAME={0}",
                    "select TABLE_CONSTRAINTS.TABLE_SCHEMA from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_SCHEMA+'.'+CONSTRAINT_NAME={0}",
                    "select TABLE_CONSTRAINTS.TABLE_NAME from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_SCHEMA+'.'+CONSTRAINT_NAME={0}",
                    "SELECT TABLE_CONSTRAINTS1.[CONSTRAINT_SCHEMA]+'.'+TABLE_CONSTRAINTS1.[CONSTRAINT_NAME]  FROM [INFORMATION_SCHEMA].[TABLE_CONSTRAINTS] TABLE_CONSTRAINTS1  where [TABLE_SCHEMA]+'.'+[TABLE_NAME]={0} and Constraint_Type='FOREIGN KEY'",
                    "SELECT [UNIQUE_CONSTRAINT_SCHEMA]+'.'+[UNIQUE_CONSTRAINT_NAME] as UNCONSTRAINT_NAME FROM [INFORMATION_SCHEMA].[REFERENTIAL_CONSTRAINTS] where [CONSTRAINT_SCHEMA]+'.'+[CONSTRAINT_NAME]={0}",
                    "SELECT TABLE_CONSTRAINTS.TABLE_SCHEMA+'.'+TABLE_CONSTRAINTS.TABLE_NAME ConstraintTable, CONSTRAINT_COLUMN_USAGE.COLUMN_NAME ConstraintColumn, TABLE_CONSTRAINTS.TABLE_SCHEMA ConstraintSchema, CAST (null as varchar(200)) as ExtraData FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS join INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE on TABLE_CONSTRAINTS.CONSTRAINT_SCHEMA+'.'+TABLE_CONSTRAINTS.CONSTRAINT_NAME=CONSTRAINT_COLUMN_USAGE.CONSTRAINT_SCHEMA+'.'+CONSTRAINT_COLUMN_USAGE.CONSTRAINT_NAME where TABLE_CONSTRAINTS.CONSTRAINT_SCHEMA+'.'+TABLE_CONSTRAINTS.CONSTRAINT_NAME={0}"));
        }

        /// <summary>
        /// Changes the passed tuples themselves, so the caller's array holds the delimited names
        /// afterwards.
        /// </summary>
        internal void PatchTableNames(WritableTuplet<string, string[]>[] tables)
        {
            for (var i = 0; i < tables.Length; i++)
            {
                tables[i].Item1 = NameCleaner.Instance.PatchNamePutDelimiters(tables[i].Item1);
            }
        }
    }
}
