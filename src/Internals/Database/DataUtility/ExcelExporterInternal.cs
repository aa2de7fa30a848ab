/*
 * Writes query results as a SpreadsheetML workbook and reads spreadsheets back through OLE DB.
 * DoExportInternal writes the document in a fixed order: the ExcelHeader text that opens the
 * Workbook element, the styles from ExcelStyles, ExcelWorkSheetOptions, and then the rows. It
 * closes the Workbook at the end. GetExcelConnection searches engines and extended properties
 * until one opens a file. ExcelToCsvStringInternal uses it, hands the working string to DataBase
 * as a one-time connection, reads the sheet into semicolon-separated text and deletes the source
 * file.
 */
namespace DataAccessLibrary.Internals.Database.DataUtility
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.Common;
    using System.Data.OleDb;
    using System.IO;
    using System.Security;
    using System.Text;
    using DataAccessLibrary.Database.DataUtility;
    using DataAccessLibrary.Database.Utility.DataAccess;
    using DataAccessLibrary.DataAccess;
    using global::DataAccessLibrary.Utility.HelperClasses.EmbeddedResources;

    /// <summary>
    /// A single shared instance is reached through Instance; the private constructor prevents any
    /// other.
    /// </summary>
    internal class ExcelExporterInternal
    {
        private ExcelExporterInternal()
        {
        }

        public static ExcelExporterInternal Instance { get; } = new ExcelExporterInternal();

        /// <summary>
        /// Writes one worksheet: a header row of column names in style s24, then one row per
        /// record. Every cell is typed String, so numbers and dates also arrive as text. The reader
        /// is closed at the end; the writer stays open for the caller.
        /// </summary>
        internal void DoExportInternal(string workSheetName, TextWriter outputFileStream, DbDataReader dataReader)
        {
            // The order matters: ExcelHeader leaves the Workbook element open, and the closing tag
            // written at the end completes it.
            outputFileStream.Write(ExcelHeader());
            // The styles text comes from the embedded resource named Styles.config.
            outputFileStream.Write(ExcelStyles("Styles.config"));
            outputFileStream.Write(ExcelWorkSheetOptions());
            // The worksheet name is escaped like the cells, so a quote in it keeps the attribute whole.
            outputFileStream.Write(@"<Worksheet ss:Name=""" + SecurityElement.Escape(workSheetName) + @""">");
            outputFileStream.Write(@"<Table>");

            outputFileStream.Write(@"<Row ss:AutoFitHeight=""1"" >" + "\n");
            for (int j = 0; j < dataReader.FieldCount; j++)
            {
                outputFileStream.Write(@"<Cell ss:StyleID=""s24""><Data ss:Type=""String"">");
                outputFileStream.Write(SecurityElement.Escape(dataReader.GetName(j)));
                outputFileStream.Write(@"</Data></Cell>" + "\n");
            }
            outputFileStream.Write(@"</Row>" + "\n");

            while (dataReader.Read())
            {
                outputFileStream.Write(@"<Row ss:AutoFitHeight=""1"" >" + "\n");
                for (int j = 0; j < dataReader.FieldCount; j++)
                {
                    outputFileStream.Write(@"<Cell><Data ss:Type=""String"">");
                    // Convert.ToString turns DBNull into an empty string. SecurityElement.Escape
                    // replaces <, >, &, quotes and apostrophes with XML entities, so cell text
                    // cannot break the markup.
                    outputFileStream.Write(SecurityElement.Escape(Convert.ToString(dataReader[j])));
                    outputFileStream.Write(@"</Data></Cell>" + "\n");
                }
                outputFileStream.Write(@"</Row>" + "\n");
            }
            outputFileStream.Write(@"</Table>");
            outputFileStream.Write(@"</Worksheet>");
            outputFileStream.Write("</Workbook>\n");
            dataReader.Close();
        }

        /// <summary>
        /// Returns the XML declaration and the processing instruction that ties the file to Excel.
        /// Then come the opening Workbook tag with the SpreadsheetML namespaces, fixed document
        /// properties, and workbook settings with structure and window protection off. The Workbook
        /// tag is left open here.
        /// </summary>
        internal string ExcelHeader()
        {
            var excelFileTextHeader = new StringBuilder();
            excelFileTextHeader.Append("<?xml version=\"1.0\"?>" + "\n");
            excelFileTextHeader.Append("<?mso-application progid=\"Excel.Sheet\"?>" + "\n");
            excelFileTextHeader.Append(
                @"<Workbook xmlns=""urn:schemas-microsoft-com:office:spreadsheet""" + " ");
            excelFileTextHeader.Append(@"xmlns:o=""urn:schemas-microsoft-com:office:office""" + " ");
            excelFileTextHeader.Append(@"xmlns:x=""urn:schemas-microsoft-com:office:excel""" + " ");
            excelFileTextHeader.Append(@"xmlns:ss=""urn:schemas-microsoft-com:office:spreadsheet""" + " ");
            excelFileTextHeader.Append(@"xmlns:html=""http://www.w3.org/TR/REC-html40"">" + "\n");
            excelFileTextHeader.Append(
                @"<DocumentProperties xmlns=""urn:schemas-microsoft-com:office:office"">");
            excelFileTextHeader.Append(@"<Author>Jane Doe</Author>");
            excelFileTextHeader.Append(@"</DocumentProperties>");
            excelFileTextHeader.Append(@"<ExcelWorkbook xmlns=""urn:schemas-microsoft-com:office:excel"">" + "\n");
            excelFileTextHeader.Append(@"<ProtectStructure>False</ProtectStructure>" + "\n");
            excelFileTextHeader.Append(@"<ProtectWindows>False</ProtectWindows>" + "\n");
            excelFileTextHeader.Append(@"</ExcelWorkbook>" + "\n");
            return excelFileTextHeader.ToString();
        }

        /// <summary>
        /// Loads the named embedded resource from the assembly that defines ExcelExporter and
        /// returns its text. Setting LoadedAssembly changes the shared ResourcesHelper instance,
        /// and that setting stays in place after the call.
        /// </summary>
        internal string ExcelStyles(string filename)
        {
            var resourceStream = new MemoryStream();
            ResourcesHelper.Instance.LoadedAssembly = typeof(ExcelExporter).Assembly;
            ResourcesHelper.Instance.SaveResource(filename, resourceStream);
            // ToArray still returns the written bytes after Close, so closing the stream first is
            // allowed.
            resourceStream.Close();
            // Only the written bytes of the resource are read.
            var reader = new StringReader(Encoding.ASCII.GetString(resourceStream.ToArray()));
            string line = reader.ReadLine();
            string html = line;
            while (line != null)
            {
                line = reader.ReadLine();
                html = html + line + "\n";
            }

            reader.Close();
            return html;
        }

        /// <summary>
        /// Reads the spreadsheet into text and then deletes the file. Fields are joined by ";" with
        /// none after the last, and each row ends with "\r\n"; a row (1, "x") gives "1;x\r\n". If
        /// the file cannot be deleted, null is returned and the text is dropped.
        /// </summary>
        internal string ExcelToCsvStringInternal(string excelFilePath)
        {
            string connectionString;

            OleDbConnection excelConnection = GetExcelConnection(excelFilePath, out connectionString);
            // The sheet name is read while the connection is still open; when no engine opened,
            // excelConnection is null here.
            string query = $"select * from [{new ExcelExporter().GetFirstExcelSheetName(excelConnection)}]";
            if (excelConnection != null)
            {
                // Same hand-over as in CsvExporterInternal.ConvertExcelToCsv: the working string
                // becomes a one-time connection named after ConnectionStringToRead, with
                // System.Data.OleDb as provider name, and the probe connection is then released.
                var connStringSettings = new ConnectionStringSettings(DataBase.Instance.ConnectionStringToRead, connectionString, excelConnection.GetType().Namespace);
                if (DataBase.Instance.DoDisposeClosingConnections)
                {
                    excelConnection.Dispose();
                }
                else
                {
                    excelConnection.Close();
                }
                DataBase.Instance.OneTimeConnectionString = connStringSettings;
            }


            // A reader of any type other than OleDbDataReader makes this cast throw
            // InvalidCastException.
            OleDbDataReader dataReader = (OleDbDataReader)DataReaderUtility.Instance.GetDataReader(query);

            var dataToReadAndReturn = new StringBuilder();
            while (dataReader.Read())
            {
                for (int i = 0; i <= dataReader.FieldCount - 1; i++)
                {
                    dataToReadAndReturn.Append(dataReader[i]);
                    if (i != dataReader.FieldCount - 1)
                    {
                        dataToReadAndReturn.Append(";");
                    }
                }
                dataToReadAndReturn.Append("\r\n");
            }
            dataReader.Close();

            // The connection was already released above; this repeats the same dispose-or-close
            // choice.
            if (excelConnection != null)
            {
                if (DataBase.Instance.DoDisposeClosingConnections)
                {
                    excelConnection.Dispose();
                }
                else
                {
                    excelConnection.Close();
                }
            }


            try
            {
                // File.Delete does not throw for a missing file, so null comes back only when
                // deletion itself fails, for example on a locked file or a denied path.
                System.IO.File.Delete(excelFilePath);
            }
            catch (Exception)
            {
                return null;
            }

            return dataToReadAndReturn.ToString();
        }

        /// <summary>
        /// Returns the WorksheetOptions element with Selected, which marks the sheet as the
        /// selected one in the workbook.
        /// </summary>
        internal string ExcelWorkSheetOptions()
        {
            var excelFileTextHeaderWorkSheet = new StringBuilder();
            excelFileTextHeaderWorkSheet.Append("\n" +
                                                "<WorksheetOptions xmlns=\"urn:schemas-microsoft-com:office:excel\">\n" +
                                                "<Selected/>\n" +
                                                " </WorksheetOptions>" + "\n");
            return excelFileTextHeaderWorkSheet.ToString();
        }

        /// <summary>
        /// Tries each engine in array order. For each engine it tries the Excel 8.0 extended
        /// properties first, then HTML Import, and returns the first connection that opens; that
        /// connection is returned open for the caller to release. When every attempt fails, it
        /// returns null, and connectionString keeps the last string tried: HTML Import with the
        /// last engine.
        /// </summary>
        internal OleDbConnection GetExcelConnection(string excelFilePath, out string connectionString)
        {
            // Jet comes first, so ACE is tried only after both Jet attempts fail.
            string[] officeAccessEngine = { "Microsoft.Jet.OLEDB.4.0", "Microsoft.ACE.OLEDB.12.0" };
            connectionString = null;
            var index = 0;
            OleDbConnection connection = null;
            while (index < officeAccessEngine.Length)
            {
                // HDR=Yes takes the first row as column names, and IMEX=1 has the provider read
                // mixed-type columns as text.
                connectionString = new ConnectionStringInitializer().BuildConnectionString(null, null, excelFilePath, null, false, officeAccessEngine[index], @"""Excel 8.0;HDR=Yes;IMEX=1""");
                connection = new OleDbConnection { ConnectionString = connectionString };
                try
                {
                    connection.Open();
                    break;
                }
                catch (Exception)
                {
                    // HTML Import lets the same engine open a file that holds HTML rather than a
                    // binary workbook.
                    connectionString = new ConnectionStringInitializer().BuildConnectionString(null, null, excelFilePath, null, false, officeAccessEngine[index], @"""HTML Import;HDR=YES;IMEX=1""");
                    connection.ConnectionString = connectionString;
                    try
                    {
                        connection.Open();
                        break;
                    }
                    catch (Exception)
                    {
                        // Only a failure with the last engine clears connection; after an earlier
                        // failure the unopened connection is replaced on the next pass.
                        if (index == officeAccessEngine.Length - 1)
                        {
                            connection = null;
                        }
                        index = index + 1;
                    }
                }
            }
            return connection;
        }

        /// <summary>
        /// Returns a sheet name from the Tables schema of an open connection: the only name when
        /// there is one, otherwise the second. A null schema table gives null, and a schema table
        /// with no rows makes sheets[0] throw ArgumentOutOfRangeException.
        /// </summary>
        internal string GetFirstExcelSheetNameInternal(OleDbConnection excelConnection)
        {
            DataTable metaData = excelConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            if (metaData != null)
            {
                var sheets = new List<string>(metaData.Rows.Count);
                foreach (DataRow tableRow in metaData.Rows)
                {
                    sheets.Add(tableRow["TABLE_NAME"].ToString());
                }
                // Where excel has a bottom window where working sheets can be selected,
                // sometimes there is one additional table returned by the GetOleDbSchema method.
                // because of this, the work sheet collection contains an erroneous table.
                // this problem can be solved by checking when there is more than one record in the collection. 
                if (sheets.Count > 1)
                {
                    return sheets[1];
                }
                else
                {
                    return sheets[0];
                }
            }
            return null;
        }
    }
}
