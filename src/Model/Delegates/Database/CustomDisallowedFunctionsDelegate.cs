/*
 * Callback signature mapping a user name and application name to a string array.
 */
namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string[] CustomDisallowedFunctionsDelegate(string userName, string applicationName);
}
