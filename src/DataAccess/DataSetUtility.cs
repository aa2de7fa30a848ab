/*
 * Fills a DataSet by running the command through ParameterUtility.Execute and handing it to the
 * provider's data adapter.
 */
using System.Data;
using System.Data.Common;
using DataAccessLibrary.Database.Utility.DataAccess;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Fills a DataSet through the provider's data adapter.
    /// </summary>
    public class DataSetUtility
    {
        internal DataSetUtility()
        {
        }

        public static DataSetUtility Instance { get; } = new DataSetUtility();

        public DataSet GetDataSet(string sql, params object[] parameterValues)
        {
            return ParameterUtility.Instance.Execute(sql, CommandType.Text, parameterValues, command =>
            {
                var dataSet = new DataSet();
                // The adapter comes from DataBase.Factory, which is the logging wrapper when
                // LogEnabled is set.
                DbDataAdapter adapter = DataBase.Instance.Factory.CreateDataAdapter();
                // The command is wrapped by LoggerDbCommand.ForDataAdapter before the adapter uses
                // it.
                adapter.SelectCommand = LoggerDbCommand.ForDataAdapter(command);
                adapter.Fill(dataSet);
                return dataSet;
            });
        }
    }
}
