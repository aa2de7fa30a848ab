/*
 * Callback signature mapping a user name and application name to one string.
 */
namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string CustomSecuritySelectDelegate(string userName, string applicationName);
}
