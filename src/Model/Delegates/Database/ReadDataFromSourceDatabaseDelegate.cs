/*
 * Callback signature building a DataTable from one string, a DataSet and a Component.
 */
using System.Data;
using System.ComponentModel;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate DataTable ReadDataFromSourceDatabaseDelegate(string allDataTableFiles,
        DataSet dataSetContainingColumnNames, Component component);
}
