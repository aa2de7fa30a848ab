namespace DataAccessLibrary.Database.DataUtility
{
    #region Using Directives

      using System.Data.Common;
      using System.Data.OleDb;
      using System.IO;
      using DataAccess;
      using Internals.Database.DataUtility;

    #endregion

      /// <summary>
      /// Exports a SQL query result to an Excel (.XLS) file
      /// </summary>
      public class ExcelExporter
      {
            #region Private Constructor

                  /// <summary>
                  /// Constructs an ExcelExporter instance
                  /// </summary>
                  internal ExcelExporter()
                  {
                  }

            #endregion

            #region Excel Export

                  /// <summary>
                  /// Executes the sqlSelect command and exports to a file named fileName in .XLS format
                  /// </summary>
                  /// <param name="workSheetName">The name of the Excel WorkSheet</param>
                  /// <param name="fileName">The full path to the resulting filename</param>
                  /// <param name="sqlSelect">The SELECT statement contianing the ? placeholders for the parameter values</param>
                  /// <param name="parameterValues">The parameter values (ordered likt the ? placeholders in the sqlSelect statement)</param>
                  /// <returns>Full path to the resulting filename</returns>
                  public string DoExportToFile(string workSheetName, string fileName, string sqlSelect, params object [] parameterValues)
                  {
                        // The file is created or truncated before the query runs, so a failing
                        // query leaves an empty or partial file behind and the writer is not
                        // closed on that path.
                        StreamWriter writer = new StreamWriter(File.Create(fileName));

                        DoExportToStream(workSheetName, writer, sqlSelect, parameterValues);
                        writer.Close();
                        return fileName;
                  }

                  /// <summary>
                  /// Same as the object overload, but the caller supplies typed DbParameter objects
                  /// instead of positional values for the ? placeholders.
                  /// </summary>
                  public string DoExportToFile(string workSheetName, string fileName, string sqlSelect, params DbParameter [] parameters)
                  {
                        StreamWriter writer = new StreamWriter(File.Create(fileName));

                        DoExportToStream(workSheetName, writer, sqlSelect, parameters);
                        writer.Close();
                        return fileName;
                  }

                  /// <summary>
                  /// The caller owns outputFileStream; this method neither flushes nor closes it.
                  /// </summary>
                  public void DoExportToStream(string workSheetName, TextWriter outputFileStream, string sqlSelect,
                                               params object [] parameterValues)
                  {
                        // The reader is handed straight to the internal exporter, so any closing
                        // of it happens there.
                        DbDataReader dataReader = DataReaderUtility.Instance.GetDataReader(sqlSelect, parameterValues);
                        ExcelExporterInternal.Instance.DoExportInternal(workSheetName, outputFileStream, dataReader);
                  }

                  public void DoExportToStream(string workSheetName, TextWriter outputFileStream, string sqlSelect, params DbParameter [] parameters)
                  {
                        DbDataReader dataReader = DataReaderUtility.Instance.GetDataReaderWithDbParameters(sqlSelect, parameters);
                        ExcelExporterInternal.Instance.DoExportInternal(workSheetName, outputFileStream, dataReader);
                  }

                  /// <summary>
                  /// Reads a spreadsheet file back and returns its contents as CSV text.
                  /// </summary>
                  public string ExcelToCsvString(string excelFilePath)
                  {
                        return ExcelExporterInternal.Instance.ExcelToCsvStringInternal(excelFilePath);
                  }

                  /// <summary>
                  /// The connection must already point at a spreadsheet; the name returned is
                  /// whatever the internal helper treats as the first sheet.
                  /// </summary>
                  public string GetFirstExcelSheetName(OleDbConnection connToExcel)
                  {
                        return ExcelExporterInternal.Instance.GetFirstExcelSheetNameInternal(connToExcel);
                  }

            #endregion

            #region Instance

                  /// <summary>
                  /// Static inizialization
                  /// </summary>
                  public static ExcelExporter Instance { get; } = new ExcelExporter();

            #endregion
      }
}
