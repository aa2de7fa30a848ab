/*
 * Exposes one shared generator whose method hands a data reader and table name to an internal
 * generator and returns its output as text.
 */
using System.Data.Common;

namespace DataAccessLibrary.Database.GenSQL
{
	public class SqlInsertGenerator
	{
		public static SqlInsertGenerator Instance { get; } = new SqlInsertGenerator();

		internal SqlInsertGenerator() { }
		public string MakeInsertsFromDataReader( DbDataReader dataReader, string tableName )
		{
			return Internals.Database.GenSQL.SqlInsertGeneratorInternal.Instance.MakeInsertsFromDataReaderInternal( dataReader, tableName ).ToString();
		}
	}
}
