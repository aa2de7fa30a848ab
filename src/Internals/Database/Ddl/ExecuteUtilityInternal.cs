namespace DataAccessLibrary.Internals.Database.Ddl
{
    using System;
    using System.Collections.Generic;
    using DataAccessLibrary.DataAccess;
    using DataAccessLibrary.DataAccess.DataBaseSchema;
    using global::DataAccessLibrary.Utility.Base.WebForms;

    /// <summary>
    /// Runs DDL statements only when the target objects are missing, and clears the schema cache so
    /// later existence checks re-read the database.
    /// </summary>
    internal class ExecuteUtilityInternal
    {
        private ExecuteUtilityInternal()
        {
        }

        public static ExecuteUtilityInternal Instance { get; } = new ExecuteUtilityInternal();

        internal void ExecuteCreateForeignKeyInternal(List<string> databaseTableNames, string foreignKeyStatement)
        {
            // Splits the statement at the last "REFERENCES": the head names the table that gets
            // the constraint, the tail names the referenced table. If "REFERENCES" is absent,
            // LastIndexOf returns -1 and Substring throws.
            string statement = foreignKeyStatement.Substring(0, foreignKeyStatement.LastIndexOf("REFERENCES", StringComparison.Ordinal));
            string referencesPart = foreignKeyStatement.Substring(foreignKeyStatement.LastIndexOf("REFERENCES", StringComparison.Ordinal));

            // tableIndex viene impostato uguale a -1 se non sono stato passati i nomi delle
            // tabelle. Se invece sono stati passati devo fare il check della presenza di tableIndex nella lista
            int tableIndex = SchemaUtility.Instance.SearchTableName(databaseTableNames, statement);
            // With no table list there is nothing to check against, so the statement is run
            // straight away.
            if (databaseTableNames == null)
            {
                SetUtility.Instance.SetData(foreignKeyStatement);
            }

            // When the list is null, tableIndex is whatever SearchTableName returns; if it is not
            // negative, the block below still runs but skips the existence checks.
            if (tableIndex >= 0)
            {
                int foreignTableIndex = 0;

                if (databaseTableNames != null)
                {
                    // foreignTableIndex sta per la tabella principale alla quale
                    // la statement fa riferimento
                    statement = databaseTableNames[tableIndex];
                    // The referenced table is looked up in the same list, so both ends of the key
                    // must be among the listed names.
                    foreignTableIndex = SchemaUtility.Instance.SearchTableName(databaseTableNames, referencesPart);
                    if (foreignTableIndex >= 0)
                    {
                        // e' necessario cancellare la cache se ho creato la tabella o e' stata aggiunta una colonna
                        DbSchema.Instance.TablesInDatabase = null;
                        HttpContext.Instance.Cache.Clear();
                    }
                }

                // sposto l'indice subito dopo "constraint " per trovare la posizione
                // del nome effettivo del vincolo
                int constraintNameStart = foreignKeyStatement.ToLower().LastIndexOf("constraint ", StringComparison.Ordinal) + 11;

                // il "- 1" e' per togliere un carattere in piu' alla fine
                string foreignKeyName = foreignKeyStatement.Substring(constraintNameStart, foreignKeyStatement.ToLower().LastIndexOf("foreign key", StringComparison.Ordinal) - constraintNameStart - 1);

                // se sono state passati i nomi delle tabelle devo effettuare i controlli di esistenza della tabella e delle chiavi
                if (databaseTableNames != null && SchemaUtility.Instance.CheckTableExistance(databaseTableNames[tableIndex]) && foreignTableIndex >= 0 && SchemaUtility.Instance.CheckTableExistance(databaseTableNames[foreignTableIndex]))
                {
                    // The statement runs only when both tables exist and no key with this name is
                    // on the table, so repeated calls do not duplicate the constraint.
                    if (!SchemaUtility.Instance.CheckForeignKeyExistance(statement, foreignKeyName))
                    {
                        SetUtility.Instance.SetData(foreignKeyStatement);
                    }
                }
            }
        }

        internal void ExecuteCreatePrimaryKeyInternal(List<string> databaseTableNames, string primaryKeyStatement)
        {
            int tableIndex = -1;

            if (databaseTableNames != null)
            {
                // tableIndex viene impostato uguale a -1 se non sono stato passati i nomi delle
                // tabelle. Se invece sono stati passati devo fare il check della presenza di tableIndex nella lista
                tableIndex = SchemaUtility.Instance.SearchTableName(databaseTableNames, primaryKeyStatement);
            }

            // The cache is cleared before the existence checks below, so they see the current
            // schema rather than a cached one.
            if (databaseTableNames == null || tableIndex >= 0)
            {
                // e' necessario cancellare la cache se ho creato la tabella o e' stata aggiunta una colonna
                DbSchema.Instance.TablesInDatabase = null;
                HttpContext.Instance.Cache.Clear();
            }

            // tableIndex viene impostato uguale a -1 se non sono stato passati i nomi delle
            // tabelle. Se invece sono stati passati devo fare il check della presenza di tableIndex nella lista
            // e se passati effettuo il check dell'esistenza della tabella e del vincolo
            if (databaseTableNames == null || tableIndex >= 0 && SchemaUtility.Instance.CheckTableExistance(databaseTableNames[tableIndex]) && !SchemaUtility.Instance.CheckPrimaryKeyExistance(databaseTableNames[tableIndex]))
            {
                SetUtility.Instance.SetData(primaryKeyStatement);
            }
        }

        internal void ExecuteCreateTableInternal(List<string> databaseTableNames, string createTableStatement)
        {
            int tableIndex = -1;
            if (databaseTableNames != null)
            {
                // tableIndex viene impostato uguale a -1 se non sono stato passati i nomi delle
                // tabelle. Se invece sono stati passati devo fare il check della presenza di tableIndex nella lista
                tableIndex = SchemaUtility.Instance.SearchTableName(databaseTableNames, createTableStatement);
            }

            if (databaseTableNames == null || tableIndex >= 0)
            {
                // e' necessario cancellare la cache se ho creato la tabella o e' stata aggiunta una colonna
                DbSchema.Instance.TablesInDatabase = null;
                HttpContext.Instance.Cache.Clear();
            }

            // tableIndex viene impostato uguale a -1 se non sono stato passati i nomi delle
            // tabelle. Se invece sono stati passati devo fare il check della presenza di tableIndex nella lista
            // e se passati effettuo il check dell'esistenza della tabella
            if (databaseTableNames == null || tableIndex >= 0)
            {
                // A null list creates the table without checking; otherwise the statement runs
                // only when the listed table does not already exist.
                if (databaseTableNames == null || !SchemaUtility.Instance.CheckTableExistance(databaseTableNames[tableIndex]))
                {
                    SetUtility.Instance.SetData(createTableStatement);
                }
            }
        }
    }
}
