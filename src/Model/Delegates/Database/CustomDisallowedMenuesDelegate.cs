/*
 * Same signature as the functions delegate: user and application name in, string array out.
 */
namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string[] CustomDisallowedMenuesDelegate(string userName, string applicationName);
}
