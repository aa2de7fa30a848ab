/*
 * Turns tabular data into delimited text. ConvertExcelToCsv opens a spreadsheet through
 * ExcelExporterInternal only to learn a working connection string. It hands that string to
 * DataBase as a one-time connection just before its query, then reads the worksheet into quoted,
 * comma-terminated lines. The two query overloads of DoExportToStreamInternal get a reader from
 * DataReaderUtility and pass it to the reader overload. That overload does all the formatting and
 * then closes both the reader and the caller's writer.
 */
namespace DataAccessLibrary.Internals.Database.DataUtility
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Text;
    using System.Threading;
    using CoreLibrary.Conversion;
    using DataAccessLibrary.DataAccess;
    using global::DataAccessLibrary.Utility.HelperClasses;

    /// <summary>
    /// A single shared instance is reached through Instance; the private constructor prevents any
    /// other.
    /// </summary>
    internal class CsvExporterInternal
    {
        private CsvExporterInternal()
        {
        }

        public static CsvExporterInternal Instance { get; } = new CsvExporterInternal();

        /// <summary>
        /// Returns the whole worksheet as text, one line per data row, with each field in double
        /// quotes followed by a comma.
        /// </summary>
        internal string ConvertExcelToCsv(string sourceFile, string worksheetName)
        {
            string result;
            string connectionString;
            // The connection is opened only to find an engine and extended properties that work.
            // connectionString receives that string, and the connection is released before any
            // data is read.
            DbConnection excelConnection = ExcelExporterInternal.Instance.GetExcelConnection(sourceFile, out connectionString);
            if (excelConnection != null)
            {
                // The settings are named after ConnectionStringToRead, and their provider name is
                // the connection type's namespace, System.Data.OleDb for an OleDbConnection.
                var connStringSettings = new ConnectionStringSettings(DataBase.Instance.ConnectionStringToRead, connectionString, excelConnection.GetType().Namespace);
                // The shared DoDisposeClosingConnections setting decides whether the probe
                // connection is disposed or only closed.
                if (DataBase.Instance.DoDisposeClosingConnections)
                {
                    excelConnection.Dispose();
                }
                else
                {
                    excelConnection.Close();
                }
                // When no engine could open the file, excelConnection is null, and the query below
                // is issued without setting a one-time connection.
                DataBase.Instance.OneTimeConnectionString = connStringSettings;
            }

            StreamWriter stream = null;
            try
            {
                var memoryStream = new MemoryStream();
                // The query below wraps the sheet name in brackets as a table name and strips
                // every ']' so the name cannot end the bracket early; a null name gives "SELECT *
                // FROM []".
                stream = new StreamWriter(memoryStream);
                using DbDataReader dataReader = DataReaderUtility.Instance.GetDataReader(@"SELECT * FROM [" + (worksheetName ?? string.Empty).Replace("]", string.Empty) + "]");
                while (dataReader.Read())
                {
                    string line = "";
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        // Each field is quoted, with its quotes doubled, and every line ends with a
                        // trailing comma.
                        line += "\"" + dataReader[i].ToString().Replace("\"", "\"\"") + "\",";
                    }
                    // WriteLine ends each row with the writer's newline, Environment.NewLine by
                    // default.
                    stream.WriteLine(line);
                }
                dataReader.Close();
                // Closing the writer flushes its buffer into memoryStream; ToArray still works on
                // the closed MemoryStream.
                stream.Close();
                memoryStream.Close();
                // Only the written bytes are read. Non-ASCII characters become "?".
                result = Encoding.ASCII.GetString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                // Any failure, including one from the query or a read, is passed to
                // ExceptionThrower together with the original exception e, and the result is
                // thrown.
                throw new ExceptionThrower().CreateException("Error in Export To Csv", e);
            }
            finally
            {
                // Runs on success and failure alike; ADO.NET connections accept Close and Dispose
                // again after they were already released above.
                if (excelConnection != null)
                {
                    if (excelConnection.State == ConnectionState.Open)
                    {
                        excelConnection.Close();
                    }

                    excelConnection.Dispose();
                }

                if (stream != null)
                {
                    stream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a query with provider parameter objects and streams its rows through the reader
        /// overload, which closes the writer when it finishes.
        /// </summary>
        internal void DoExportToStreamInternal(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, TextWriter outputFileStream, string sqlSelect, DbParameter[] parameters)
        {
            try
            {
                // If the query fails, the catch closes the writer and passes the exception on.
                DbDataReader dataReader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(sqlSelect, parameters);
                DoExportToStreamInternal(putColumnNames, putColumnSeparators, columnLengths, outputFileStream, dataReader);
            }
            catch (Exception)
            {
                // On failure the writer is closed too, so the caller gets a closed writer either
                // way. An error while closing is only traced, so the exception rethrown is the
                // original one.
                if (outputFileStream != null)
                {
                    try
                    {
                        outputFileStream.Close();
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.Write(e);
                    }
                }
                // throw; keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Same flow as the DbParameter[] overload, but the parameter values go to
        /// DataReaderUtility.GetDataReader as plain objects.
        /// </summary>
        internal void DoExportToStreamInternal(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, TextWriter outputFileStream, string sqlSelect, object[] parameters)
        {
            try
            {
                DbDataReader dataReader = DataReaderUtility.Instance.GetDataReader(sqlSelect, parameters);
                DoExportToStreamInternal(putColumnNames, putColumnSeparators, columnLengths, outputFileStream, dataReader);
            }
            catch (Exception)
            {
                if (outputFileStream != null)
                {
                    // Unlike the DbParameter[] overload, Close is not guarded here, so an
                    // exception from it propagates in place of the original one.
                    outputFileStream.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Writes an optional header row of column names and then one line per record. Each field
        /// can be padded or cut to a fixed width and is followed by the list separator, so every
        /// line ends with a separator. Example with widths {3} and separator ",": "abcd" becomes
        /// "abc," and "a" becomes "a  ,".
        /// </summary>
        internal void DoExportToStreamInternal(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, TextWriter outputFileStream, DbDataReader dataReader)
        {
            if (putColumnNames)
            {
                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    string value = dataReader.GetName(i);
                    // Widths apply only to columns that have an entry in columnLengths; later
                    // columns keep their full text, and a negative width makes PadRight throw.
                    if (columnLengths != null && i < columnLengths.Length)
                    {
                        value = value.PadRight(columnLengths[i], ' ');
                        // After PadRight the value is at least the width long, so this only cuts
                        // values that were longer to begin with.
                        if (value.Length > columnLengths[i])
                        {
                            value = value.Substring(0, columnLengths[i]);
                        }
                    }

                    // A value holding the separator, a quote or a line break is quoted, with its
                    // quotes doubled, so that it reads back as one field.
                    if (putColumnSeparators && value.IndexOfAny((Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator + "\"\r\n").ToCharArray()) >= 0)
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";
                    // Quoting comes after padding, so a quoted field is at least two characters
                    // wider than its width.
                    outputFileStream.Write(value);
                    if (putColumnSeparators)
                    {
                        // The separator is the current thread culture's list separator, so the
                        // same data can come out with "," under one culture and ";" under another.
                        outputFileStream.Write(Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator);
                    }
                }

                outputFileStream.WriteLine();
            }

            while (dataReader.Read())
            {
                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    // A null from DbConvert becomes an empty string, so the padding and the
                    // IndexOfAny check always have a value.
                    string value = DbConvert.Instance.ToString(dataReader[i]) ?? "";
                    if (columnLengths != null && i < columnLengths.Length)
                    {
                        value = value.PadRight(columnLengths[i], ' ');
                        if (value.Length > columnLengths[i])
                        {
                            value = value.Substring(0, columnLengths[i]);
                        }
                    }

                    // A value holding the separator, a quote or a line break is quoted, with its
                    // quotes doubled, so that it reads back as one field.
                    if (putColumnSeparators && value.IndexOfAny((Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator + "\"\r\n").ToCharArray()) >= 0)
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";
                    outputFileStream.Write(value);
                    if (putColumnSeparators)
                    {
                        outputFileStream.Write(Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator);
                    }
                }

                outputFileStream.WriteLine();
            }
            // The reader and the writer are closed here, so callers must not use them after the export.
            dataReader.Close();
            outputFileStream.Close();
        }
    }
}
