/*
 * Delegate type that builds a string from a table name and a map of named values.
 */
using System.Collections.Generic;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string ConstructMessageDelegate(string tableName, Dictionary<string, object> values);
}
