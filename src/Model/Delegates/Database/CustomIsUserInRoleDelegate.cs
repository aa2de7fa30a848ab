/*
 * Returns a nullable bool, so implementations can answer null as well as true or false.
 */
namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate bool? CustomIsUserInRoleDelegate(string userName, string roleName,
        string applicationName, out string[] applications);
}
