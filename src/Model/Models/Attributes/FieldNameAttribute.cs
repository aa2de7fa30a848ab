using System;

namespace DataAccessLibrary.Model.Models.Attributes
{
    /// <summary>
    /// Sets the column name and size of a property or field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class FieldNameAttribute : Attribute
    {
        public FieldNameAttribute(string fieldName, int fieldSize)
        {
            FieldName = fieldName;
            FieldSize = fieldSize;
        }

        public string FieldName { get; }

        public int FieldSize { get; }
    }
}
