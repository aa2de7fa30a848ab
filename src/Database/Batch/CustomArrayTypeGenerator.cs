/*
 * Rewrites a SQL Server script held as an assembly resource toward Oracle syntax and runs it
 * through BatchDataBaseUtility. A fixed, ordered list of replace rules drops whole statements,
 * cuts SET and USE statements and maps bracketed type names to Oracle types. The batch utility
 * then patches the remaining bracketed identifiers and applies the chosen action to each
 * statement. Statements are split on GO lines whatever the current provider is.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.Database.Batch
{
    public class CustomArrayTypeGenerator
    {

        public static CustomArrayTypeGenerator Instance { get; } = new CustomArrayTypeGenerator();

        internal CustomArrayTypeGenerator()
        {
        }

        public void TranslateSqlScriptToOracleScript(Assembly assembly, string fileName)
        {
            // Defaults to executing each translated statement.
            TranslateSqlScriptToOracleScript(assembly, fileName, WhatToDo.DoSetData);
        }

        public void TranslateSqlScriptToOracleScript(Assembly assembly, string fileName, WhatToDo whatToDo)
        {
            // Rules run in list order against each statement. The " ASC\n" and " DESC\n" rules
            // come before the bare " ASC" and " DESC" ones so that the line break goes as well.
            // Type rules such as "[int]" run before identifier patching, so those names become
            // NUMBER and are never patched. "[dbo]." is stripped, leaving "[dbo].[T]" as "[T]" for
            // patching.
            List<WritableTuplet<string, string, bool>> replaceParts =
                new List<WritableTuplet<string, string, bool>>()
                    {
                        WritableTuplet<string, string, bool>.Create("*CREATE DATABASE *","",false),
                        WritableTuplet<string, string, bool>.Create("*ALTER DATABASE *", "", false),
                        WritableTuplet<string, string, bool>.Create("*IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))*","", false),
                        WritableTuplet<string, string, bool>.Create("* CHECK CONSTRAINT *", "", false),
                        WritableTuplet<string, string, bool>.Create("SET *","",false),
                        WritableTuplet<string, string, bool>.Create("USE *","",false),
                        WritableTuplet<string, string, bool>.Create("WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]","",false),
                        WritableTuplet<string, string, bool>.Create(" ASC\n", "", false),
                        WritableTuplet<string, string, bool>.Create(" DESC\n", "", false),
                        WritableTuplet<string, string, bool>.Create(" ASC,", ",", false),
                        WritableTuplet<string, string, bool>.Create(" DESC,", ",", false),
                        WritableTuplet<string, string, bool>.Create(" ASC", "", false),
                        WritableTuplet<string, string, bool>.Create(" DESC", "", false),
                        WritableTuplet<string, string, bool>.Create(" WITH CHECK ADD ", " ADD ", false),
                        WritableTuplet<string, string, bool>.Create("ON [PRIMARY]", "", false),
                        WritableTuplet<string, string, bool>.Create("PRIMARY KEY CLUSTERED", "PRIMARY KEY", false),
                        WritableTuplet<string, string, bool>.Create("[numeric]","NUMBER",false),
                        WritableTuplet<string, string, bool>.Create("[int]","NUMBER",false),
                        WritableTuplet<string, string, bool>.Create("[decimal]","NUMBER",false),
                        WritableTuplet<string, string, bool>.Create("[datetime]","date",false),
                        WritableTuplet<string, string, bool>.Create("[varchar]","VARCHAR2",false),
                        WritableTuplet<string, string, bool>.Create("[dbo].","",false)

                    };
            // A new instance rather than Instance, but the script buffer is still the session's
            // shared one.
            var batchDataBaseUtility = new BatchDataBaseUtility();

            // The long separator "\nGO\n" splits statements, and the short separator "\nGO" strips
            // a final GO that has no trailing newline.
            batchDataBaseUtility.ExecuteResourceFileStepByStep(assembly, whatToDo, true, fileName, "[", "]", "\nGO\n", "\nGO", replaceParts.ToArray());
        }

    }
}
