/*
 * Callback taking user, application and role filter, returning strings and passing applications
 * through an out parameter.
 */
namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string[] CustomGetUserRolesDelegate(string userName, string applicationName, 
        string roleFilter, out string[] applications);
}
