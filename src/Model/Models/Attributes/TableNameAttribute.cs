using System;

namespace DataAccessLibrary.Model.Models.Attributes
{
    /// <summary>
    /// Names the table a class is mapped to, in place of the name derived from the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }
}
