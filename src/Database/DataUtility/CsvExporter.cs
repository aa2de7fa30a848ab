/*
 * Writes query results as delimited text and converts an Excel worksheet to CSV, acting as a thin
 * front over an internal exporter singleton. Every export overload funnels into one of two
 * DoExportToStream forms. Which one is chosen depends on whether the query arguments are
 * DbParameter objects or plain values. The file overloads only open the target file first, and the
 * short forms turn on column names and separators and pass no column lengths.
 */
using System.Data.Common;
using System.IO;
using DataAccessLibrary.Internals.Database.DataUtility;

namespace DataAccessLibrary.Database.DataUtility
{
    public class CsvExporter
    {
        /// <summary>
        /// The constructor is internal, so callers outside the assembly go through Instance.
        /// </summary>
        internal CsvExporter()
        {
        }

		public static CsvExporter Instance { get; } = new CsvExporter();

        public void ConvertExcelToCsv(string xlsFile, string workSheetName, string csvFileName)
        {
            // Any existing file is overwritten, and only once the conversion has succeeded.
            File.WriteAllText(csvFileName, CsvExporterInternal.Instance.ConvertExcelToCsv(xlsFile, workSheetName));
        }

        /// <summary>
        /// Defaults are a header row and column separators on, with columnLengths null; passing
        /// DbParameter arguments binds to this overload rather than the object[] one.
        /// </summary>
        public void DoExport(string fileName, string sqlSelect, params DbParameter[] parameters)
        {
            DoExport(true, true, null, fileName, sqlSelect, parameters);
        }

        public void DoExport(string fileName,
            string sqlSelect, params object[] parameters)
        {
            DoExport(true, true, null, fileName,
                sqlSelect, parameters);
        }

        public void DoExport(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, string fileName, string sqlSelect,
            params DbParameter[] parameters)
        {
            // File.CreateText creates the file, or truncates an existing one, before the query
            // runs; the writer is then handed on to the stream export.
            DoExportToStream(putColumnNames, putColumnSeparators, columnLengths, File.CreateText(fileName), sqlSelect, parameters);
        }

        public void DoExport(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, string fileName, string sqlSelect,
            params object[] parameters)
        {
            DoExportToStream(putColumnNames, putColumnSeparators, columnLengths, File.CreateText(fileName), sqlSelect, parameters);
        }

        public void DoExportToStream(TextWriter outputFileStream,
            string sqlSelect, params DbParameter[] parameters)
        {
            DoExportToStream(true, true, null, outputFileStream,
                 sqlSelect, parameters);
        }
        public void DoExportToStream(TextWriter outputFileStream,
           string sqlSelect, params object[] parameters)
        {
            DoExportToStream(true, true, null, outputFileStream,
                sqlSelect, parameters);
        }

        public void DoExportToStream(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, TextWriter outputFileStream, string sqlSelect,
            params DbParameter[] parameters)
        {
            // All stream exports end here or in the object[] twin below, and the two differ only
            // in how the query's parameters are supplied.
            CsvExporterInternal.Instance.DoExportToStreamInternal(putColumnNames, putColumnSeparators, columnLengths, outputFileStream,
                 sqlSelect, parameters);
        }

        public void DoExportToStream(bool putColumnNames, bool putColumnSeparators, int[] columnLengths, TextWriter outputFileStream,
            string sqlSelect, params object[] parameters)
        {
            CsvExporterInternal.Instance.DoExportToStreamInternal(putColumnNames, putColumnSeparators, columnLengths, outputFileStream,
                sqlSelect, parameters);
        }
    }
}
