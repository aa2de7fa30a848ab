/*
 * Eight comparison kinds: six relational operators and two null checks.
 */
namespace DataAccessLibrary.Database.Utility.DataAccess
{
	public enum CompareType
	{
		Equal,
		NotEqual,
		Greater,
		Lower,
		GreaterEqual,
		LowerEqual,
		IsNull,
		IsNotNull
	}
}
