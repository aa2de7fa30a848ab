/*
 * Callback signature producing a DbParameter from a single table name.
 */
using System.Data.Common;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate DbParameter CustomGetSecurityParameterDelegate(string tableName);
}
