using System;

namespace DataAccessLibrary.Model.Models.Attributes
{
    /// <summary>
    /// Names the key property of a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
