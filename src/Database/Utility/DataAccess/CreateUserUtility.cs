/*
 * Picks the script and the batch separators for creating a database and its user, based on the
 * current provider name. For SqlClient the script is generated for the given database name. For
 * any other provider a script resource is loaded, and the caller's replaceParts list receives
 * "{0}" and "{1}" entries bound to the user and password.
 */
using System.Collections.Generic;
using System.Reflection;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class CreateUserUtility
    {
        #region Constructor

        internal CreateUserUtility()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        public static CreateUserUtility Instance { get; } = new CreateUserUtility();

        #endregion

        #region BuildCreateUserStatement

        public string BuildCreateUserStatement(List<WritableTuplet<string, string, bool>> replaceParts, string resourceName, string user, string password, string databaseNameToCreate, out string longSeparatorString, out string shortSeparatorString)
        {
            string scriptToExecute;
            if (DataBase.Instance.ProviderName == "System.Data.SqlClient")
            {
                scriptToExecute = new SqlClientUtility().BuildCreateDatabaseScript(databaseNameToCreate);
                // Both separators come from the same method; the bool picks the long form (true)
                // or the short form (false).
                longSeparatorString = new BatchDataBaseUtility().GetShortSeparatorString("System.Data.SqlClient", true);
                shortSeparatorString = new BatchDataBaseUtility().GetShortSeparatorString("System.Data.SqlClient", false);
            }
            else
            {
                // The resource is looked up in the assembly that contains ImportExportUtility.
                Assembly assembly = typeof(ImportExportUtility).Assembly;
                scriptToExecute = new BatchDataBaseUtility().PrepareScriptResourceForExecution(resourceName, assembly, false);
                // On this branch both separators are prefixed with "$".
                longSeparatorString = "$" + new BatchDataBaseUtility().LongSeparatorString;
                shortSeparatorString = "$" + new BatchDataBaseUtility().ShortSeparatorString;
                // replaceParts must not be null here, and each call appends two more entries to
                // it.
                replaceParts.Add(WritableTuplet<string, string, bool>.Create("{0}", user, false));
                replaceParts.Add(WritableTuplet<string, string, bool>.Create("{1}", password, false));
            }
            return scriptToExecute;
        }

        #endregion

        #endregion
    }
}
