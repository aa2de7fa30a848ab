/*
 * Splits SQL script text into segments on a provider-dependent separator, rewrites each segment,
 * and then appends it to a script buffer, executes it, or runs it as a query. Script text comes
 * from a file or an assembly resource and has carriage returns stripped. It then flows into
 * ExecuteScriptStepByStep, which applies the replace rules in DoReplaceParts, patches delimited
 * identifiers and hands each segment to DoWorkWithSqlPart. The script buffer is kept in the
 * session under one key, so all instances in a session share it, and GetCreatedScript empties it.
 * When the current provider has an entry in DataBase.Instance.AddedProviders, script creation and
 * retrieval go to that provider's creator instead of the buffer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Extenders.Base;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Utility.Base.StringHelpers;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Database.Batch
{
    /// <summary>
    /// Normally used through Instance, but the internal constructor lets code in this assembly
    /// create more instances, and those still share the session-held buffer.
    /// </summary>
    public class BatchDataBaseUtility
    {

        public static BatchDataBaseUtility Instance { get; } = new BatchDataBaseUtility();

        internal BatchDataBaseUtility()
        {
        }

        /// <summary>
        /// The first read creates the buffer, so callers never get null. Assigning replaces the
        /// session entry, which is how GetCreatedScript starts a fresh buffer.
        /// </summary>
        private StringBuilder StringBuilder
        {
            get
            {
                if (HttpContext.Instance.Session["m_StringBuilder"] == null)
                {
                    HttpContext.Instance.Session["m_StringBuilder"] = new StringBuilder();
                }

                return (StringBuilder) HttpContext.Instance.Session["m_StringBuilder"];
            }
            set => HttpContext.Instance.Session["m_StringBuilder"] = value;
        }

        public string ShortSeparatorString
        {
            get
            {
                // SQL Server scripts are split on a GO line. Every other provider uses a bare
                // semicolon here, with no trailing newline.
                return DataBase.Instance.ProviderName == "System.Data.SqlClient" ? "\nGO\n" : ";";
            }
        }

        public string LongSeparatorString
        {
            get
            {
                // Differs from the short form only for non-SQL Server providers, which get ";\n".
                // This is the text the step-by-step splitter searches for by default.
                return DataBase.Instance.ProviderName == "System.Data.SqlClient" ? "\nGO\n" : ";\n";
            }
        }

        public void CreateScript(string sqlText, object[] parameters)
        {
            if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName))
            {
                DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].DatabaseScriptCreator.CreateScript(sqlText, parameters);
            }
            else
            {
                // Each statement is followed by the separator and ends in a blank line. For SQL
                // Server "X" becomes "X\nGO\n\n", and for other providers it becomes "X;\n\n". The
                // extra newline is added only when the separator does not already end in one.
                this.StringBuilder.Append(sqlText + this.ShortSeparatorString + "\n" +(this.ShortSeparatorString[this.ShortSeparatorString.Length-1] != '\n' ? "\n" : "" ));
            }
        }

        public void ExecuteResourceFileStepByStep(Assembly assembly, WhatToDo whatToDo, bool isUnicode, string fileToOpen, string beginDelimiter, string endDelimiter, params WritableTuplet<string, string, bool>[] replaceParts)
        {
            // Fills in the current provider's long and short separators.
            this.ExecuteResourceFileStepByStep(assembly, whatToDo, isUnicode, fileToOpen, beginDelimiter, endDelimiter, this.LongSeparatorString, this.ShortSeparatorString, replaceParts);
        }

        public void ExecuteResourceFileStepByStep(Assembly assembly, WhatToDo whatToDo, bool isUnicode, string fileToOpen, string beginDelimiter, string endDelimiter, string longSeparatorString, string shortSeparatorString,
                                                  WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {

            // Any DataTable produced by the run is discarded here, so with ReturnDataTable this
            // overload only stops early at the first query result and gives nothing back.
            var fileContent = this.PrepareScriptResourceForExecution(fileToOpen, assembly, isUnicode);
            this.ExecuteScriptStepByStep(whatToDo, beginDelimiter, endDelimiter, fileContent, longSeparatorString, shortSeparatorString, replaceParts, parameterValues);
        }

        public void ExecuteScriptFileStepByStep(WhatToDo whatToDo, string fileToOpen, string beginDelimiter, string endDelimiter, params WritableTuplet<string, string, bool>[] replaceParts)
        {
            // Fills in the current provider's separators and passes no parameter values.
            this.ExecuteScriptFileStepByStep(whatToDo, fileToOpen, beginDelimiter, endDelimiter, this.LongSeparatorString, this.ShortSeparatorString, replaceParts);
        }

        public void ExecuteScriptFileStepByStep(WhatToDo whatToDo, string fileToOpen, string beginDelimiter, string endDelimiter, string longSeparatorString, string shortSeparatorString,
                                                WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {

            // The file is read whole before any segment runs, and a DataTable result is discarded
            // as in the resource overload.
            var fileContent = this.PrepareScriptForExecution(fileToOpen);
            this.ExecuteScriptStepByStep(whatToDo, beginDelimiter, endDelimiter, fileContent, longSeparatorString, shortSeparatorString, replaceParts, parameterValues);
        }

        public DataTable ExecuteScriptStepByStep(WhatToDo whatToDo, string beginDelimiter, string endDelimiter, string fileContent, WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {
            // Uses the current provider's separators.
            return this.ExecuteScriptStepByStep(whatToDo, beginDelimiter, endDelimiter, fileContent, this.LongSeparatorString, this.ShortSeparatorString, replaceParts, parameterValues);
        }

        public DataTable ExecuteScriptStepByStep(WhatToDo whatToDo, string beginDelimiter, string endDelimiter, string fileContent, string longSeparatorString, string shortSeparatorString,
                                                WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {
            int index = 0;
            // After the first pass, posNextSegment holds an offset relative to index, not an
            // absolute position. Once no further separator exists it becomes -1 - index, which is
            // negative and ends the loop.
            int posNextSegment = fileContent.IndexOf(longSeparatorString, StringComparison.Ordinal);
            string part;

            while (posNextSegment >= 0)
            {
                part = fileContent.Substring(index, posNextSegment);
                // Worked example with separator "\nGO\n" (length 4) on "A\nGO\nB\nGO\nC": the
                // first part is "A" and index becomes 5. The next search finds the separator at 6,
                // so the offset is 1, the part is "B" and index becomes 10. The following search
                // fails, so the loop ends and "C" is left for the tail.
                index = posNextSegment + index + longSeparatorString.Length;
                posNextSegment = fileContent.IndexOf(longSeparatorString, index, StringComparison.Ordinal) - index;

                // Replace rules run before identifier patching, so they see bracketed names as
                // written, e.g. "[int]".
                part = this.DoReplaceParts(replaceParts, part);

                // Empty segments, and a segment that is only a newline, are not scanned for
                // delimiters.
                if (part != null && part != "" && part != "\n" && beginDelimiter != "")
                {

                    int posBeginParam;
                    // Each pass takes the first begin delimiter. Replace then changes every
                    // occurrence of that delimited name in the segment, so a repeated name is
                    // patched once. The loop stops when no begin delimiter is left or one has no
                    // end delimiter after it.
                    while ((posBeginParam = part.IndexOf(beginDelimiter, StringComparison.Ordinal)) >= 0)
                    {
                        int posEndParam = part.IndexOf(endDelimiter, posBeginParam + beginDelimiter.Length, StringComparison.Ordinal);
                        if (posEndParam >= 0)
                        {
                            var identifierName = part.Substring(posBeginParam + beginDelimiter.Length,
                                posEndParam - posBeginParam - beginDelimiter.Length);

                            var replaceString = identifierName;
                            // Patched with the database's maximum field length and first-part
                            // length, with no prefix skipped and no counter added.
                            IdentifierPatcher.Instance.PatchIdentifier(ref replaceString, 0, false, DataBase.Instance.MaxFieldLenght,
                                DataBase.Instance.FirstPartLenght);

                            part = part.Replace(beginDelimiter + identifierName + endDelimiter, replaceString);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // The first segment that yields a DataTable ends the whole run, and later segments
                // are neither scripted nor executed. Without ReturnDataTable this is always null,
                // so every segment is processed.
                DataTable result = this.DoWorkWithSqlPart(whatToDo, parameterValues, part);
                if (result != null)
                    return result;

            }

            // This is the text after the last long separator. When none was found, index is still
            // 0 and this is the whole content.
            part = fileContent.Substring(index);
            if (part.Trim() != "")
            {
                // A trailing short separator is cut off. For example, with "\nGO" as the short
                // separator, "X\nGO" at the very end of the file becomes "X".
                if (part.EndsWith(shortSeparatorString))
                {
                    part = part.Substring(0, part.Length - shortSeparatorString.Length);
                }

                if (part.Trim() != "")
                {
                    // Unlike segments in the loop, the tail gets its replace rules after the
                    // separator is removed, and only when something is left.
                    part = this.DoReplaceParts(replaceParts, part);
                }
            }

            // The tail is patched only when both delimiters are non-empty, and it uses
            // DataBase.Instance.PatchIdentifier rather than IdentifierPatcher.
            if (beginDelimiter != null && endDelimiter != null && beginDelimiter != "" && endDelimiter != "")
            {
                if (part != null)
                {
                    int posBeginParam = part.IndexOf(beginDelimiter, StringComparison.Ordinal);
                    while (posBeginParam >= 0)
                    {
                        int posEndParam = part.IndexOf(endDelimiter, posBeginParam + beginDelimiter.Length, StringComparison.Ordinal);
                        string partToReplace = null;
                        string patchedString = null;
                        if (posEndParam >= 0)
                        {
                            partToReplace = part.Substring(posBeginParam, posEndParam - posBeginParam + endDelimiter.Length);
                            patchedString = partToReplace.Substring(beginDelimiter.Length,
                                partToReplace.Length - beginDelimiter.Length - endDelimiter.Length);
                            DataBase.Instance.PatchIdentifier(ref patchedString, 0, false);
                        }

                        if (partToReplace != null)
                        {
                            part = part.Replace(partToReplace, patchedString);
                        }
                        else
                        {
                            break;
                        }

                        // The scan restarts from the start of the segment, because Replace has
                        // changed the text and earlier positions no longer hold.
                        posBeginParam = part.IndexOf(beginDelimiter, StringComparison.Ordinal);
                    }
                }
            }

            // Returns the tail's DataTable, or null when the tail is blank or ReturnDataTable is
            // not set.
            return this.DoWorkWithSqlPart(whatToDo, parameterValues, part);
        }

        /// <summary>
        /// This read drains the buffer: it returns the accumulated text and starts a new empty
        /// buffer, so a second call with no CreateScript in between returns "".
        /// </summary>
        public string GetCreatedScript()
        {
            if (DataBase.Instance.AddedProviders.ContainsKey(DataBase.Instance.ProviderName))
            {
                return DataBase.Instance.AddedProviders[DataBase.Instance.ProviderName].DatabaseScriptCreator.GetCreatedScript();
            }

            var result = this.StringBuilder.ToString();
            this.StringBuilder = new StringBuilder();
            return result;
        }

        public DataTable GetDataTableFromScriptFile(string fileToOpen, string beginDelimiter, string endDelimiter, WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {
            return this.GetDataTableFromScriptFile(fileToOpen, beginDelimiter, endDelimiter, this.LongSeparatorString, this.ShortSeparatorString, replaceParts, parameterValues);
        }

        public DataTable GetDataTableFromScriptFile(string fileToOpen, string beginDelimiter, string endDelimiter, string longSeparatorString, string shortSeparatorString,
                                                WritableTuplet<string, string, bool>[] replaceParts, params object[] parameterValues)
        {
            var fileContent = this.PrepareScriptForExecution(fileToOpen);
            // Only the query action runs. Segments are queried in order, and the first non-null
            // table, or failing that the tail's result, is returned.
            return this.ExecuteScriptStepByStep(WhatToDo.ReturnDataTable, beginDelimiter, endDelimiter, fileContent, longSeparatorString, shortSeparatorString, replaceParts, parameterValues);
        }

        public string GetPatchedIdentifier(string identifier)
        {
            // Defaults to no skipped prefix and no counter.
            return this.GetPatchedIdentifier(identifier, 0, false);
        }

        public string GetPatchedIdentifier(string identifier, int skipPrefixLength)
        {
            return this.GetPatchedIdentifier(identifier, skipPrefixLength, false);
        }

        public string GetPatchedIdentifier(string identifier, int skipPrefixLength, bool addCounter)
        {
            // The patch works on a local copy, so the caller's string is left unchanged.
            string patchedString = identifier;
            DataBase.Instance.PatchIdentifier(ref patchedString, skipPrefixLength, addCounter);
            return patchedString;
        }

        public string GetShortSeparatorString(string providerName, bool addCrToEnd)
        {
            var cr = "";
            if (addCrToEnd)
                cr = "\n";

            // With addCrToEnd true this equals ShortSeparatorString for SQL Server and
            // LongSeparatorString for other providers. Without it, SQL Server gets "\nGO" with no
            // trailing newline.
            return providerName == "System.Data.SqlClient" ? "\nGO" + cr : ";" + cr;
        }

        public string PrepareScriptResourceForExecution(string resourceName, Assembly assembly, bool isUnicode)
        {
            var fileContent = new ResourceHelper().GetQueryFromResource(resourceName, assembly);
            // Carriage returns are removed so CRLF text matches the "\n"-based separators and
            // replace rules.
            return fileContent.Replace("\r", "");
        }

        /// <summary>
        /// Applies each rule tuple in turn: Item1 is the pattern, Item2 the replacement, and Item3
        /// selects regular-expression mode. A literal pattern may carry a leading and/or trailing
        /// asterisk to mark a wildcard form.
        /// </summary>
        private string DoReplaceParts(IEnumerable<WritableTuplet<string, string, bool>> replaceParts, string sourceString)
        {
            // SQL comments are removed before any rule runs, so text inside them cannot match.
            sourceString = RegExReplacer.Instance.RemoveSqlComment(sourceString);

            // A null rule array means no rules. Each rule sees the output of the previous one, so
            // order counts; once a segment is emptied, later rules find almost nothing to match.
            foreach (var item in replaceParts ?? new WritableTuplet<string, string, bool>[0])
            {
                if (item.Item3)
                {
                    sourceString = sourceString.ReplaceUsingRegularExpression(item.Item1, item.Item2);
                }
                else if (item.Item1[0] == '*' && item.Item1[item.Item1.Length - 1] == '*' &&
                         sourceString.Contains(item.Item1.Substring(1, item.Item1.Length - 2)))
                {
                    // The "*text*" form replaces the whole segment. For example, "*CREATE DATABASE
                    // *" with "" empties any segment containing "CREATE DATABASE ".
                    sourceString = item.Item2;
                }
                else if (item.Item1[0] != '*' && item.Item1[item.Item1.Length - 1] == '*' &&
                         sourceString.Contains(item.Item1.Substring(0, item.Item1.Length - 1)))
                {
                    // The "text*" form cuts the segment at the first occurrence of text, wherever
                    // it appears, and appends Item2. For example, "SET *" with "" turns "SET
                    // NOCOUNT ON" into "".
                    sourceString = sourceString.Substring(0,sourceString.IndexOf(item.Item1.Substring(0, item.Item1.Length - 1),StringComparison.Ordinal)) + item.Item2;
                }
                else if (item.Item1[0] == '*' && item.Item1[item.Item1.Length - 1] != '*' &&
                         sourceString.Contains(item.Item1.Substring(1)))
                {
                    // The "*text" form keeps only what follows the first occurrence of text,
                    // prefixed by Item2. For example, "*GO" with "x" turns "aGOb" into "xb".
                    sourceString = item.Item2 + sourceString.Substring(sourceString.IndexOf(item.Item1.Substring(1, item.Item1.Length - 1), StringComparison.Ordinal) + item.Item1.Length-1);
                }
                else
                {
                    // Plain rules fall through to here, and so do wildcard rules whose text is
                    // absent. Both replace every literal occurrence of Item1, asterisks included.
                    sourceString = sourceString.Replace(item.Item1, item.Item2);
                }
            }

            return sourceString;
        }

        /// <summary>
        /// Blank parts do nothing and return null. The flags are tested independently, so a
        /// combination does each selected action in the order script, execute, query.
        /// </summary>
        private DataTable DoWorkWithSqlPart(WhatToDo whatToDo, object[] parameterValues,
                                                                           string part)
        {
            if (part != null && part.Trim() != "" && part.Trim() != "\n")
            {
                if ((whatToDo & WhatToDo.CreateScript) == WhatToDo.CreateScript)
                {
                    this.CreateScript(part, parameterValues);
                }

                if ((whatToDo & WhatToDo.DoSetData) == WhatToDo.DoSetData)
                {
                    SetUtility.Instance.SetData(part, parameterValues);
                }

                if ((whatToDo & WhatToDo.ReturnDataTable) == WhatToDo.ReturnDataTable)
                {
                    // Only this action produces a return value, which ends the caller's segment
                    // loop.
                    return DataTableUtility.Instance.GetDataTableFromSelect(part, parameterValues);
                }
            }

            return null;
        }

        /// <summary>
        /// File counterpart of PrepareScriptResourceForExecution: reads the whole text file and
        /// strips carriage returns.
        /// </summary>
        private string PrepareScriptForExecution(string fileToOpen)
        {
            var reader = File.OpenText(fileToOpen);
            var fileContent = reader.ReadToEnd().Replace("\r", "");
            reader.Close();
            return fileContent;
        }

    }
}
