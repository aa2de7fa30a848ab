using System;

namespace DataAccessLibrary.Model.Models.Attributes
{
    /// <summary>
    /// Declares a relation from the decorated class to a target type; for arrays it also names the
    /// generated link type, the array property and the type owning the array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(string targetTable, string sourceTypePropertyName, Type targetTableType, string sourceTablePropertyName, string targetTableTypePropertyName, Type manyToManyType)
        {
            TargetTable = targetTable;
            SourceTypePropertyName = sourceTypePropertyName;
            TargetTableType = targetTableType;
            SourceTablePropertyName = sourceTablePropertyName;
            TargetTableTypePropertyName = targetTableTypePropertyName;
            ManyToManyType = manyToManyType;
        }

        public string TargetTable { get; }

        public string SourceTypePropertyName { get; }

        public Type TargetTableType { get; }

        public string SourceTablePropertyName { get; }

        public string TargetTableTypePropertyName { get; set; }

        public string ArrayTypePropertyName { get; set; }

        public Type ManyToManyType { get; set; }

        public Type TypeHavingArray { get; set; }
    }
}
