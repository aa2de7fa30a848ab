/*
 * Delegate type that receives an exception and returns nothing.
 */
namespace DataAccessLibrary.Database.Security
{
    public delegate void DisplaySecurityErrorDelegate(System.Exception ex);

}
