/*
 * Holds one foreign-key link belonging to a table mapping. Because the constructor is private,
 * instances come only from the two Create overloads. One overload records a source property
 * together with the type that holds an array, and leaves the target table unset. The other records
 * a target table type and property plus a many-to-many type, and leaves TypeHavingArray unset.
 */
namespace DataAccessLibrary.Database.FromXml.TableMappings
{
    using System;

    public class ForeignKeyDefinition
    {
        private ForeignKeyDefinition()
        {
        }

        public TableMapping TableMappingProp { get; private set; }

        public Type TypeHavingArray { get; set; }

        public Type ManyToManyType { get; set; }

        public string SourcePropertyName { get; set; }

        public Type TargetTableType { get; private set; }

        public string TargetTableTypePropertyName { get; private set; }

        /// <summary>
        /// Array form: TargetTableType and TargetTableTypePropertyName are set to null explicitly
        /// and ManyToManyType keeps its default null. Only this overload fills TypeHavingArray.
        /// </summary>
        public static ForeignKeyDefinition Create(
            TableMapping tableMapping,
            string sourcePropertyName,
            Type typeHavingArray)
        {
            return new ForeignKeyDefinition
                       {
                           TableMappingProp = tableMapping,
                           SourcePropertyName = sourcePropertyName,
                           TargetTableType = null,
                           TargetTableTypePropertyName = null,
                           TypeHavingArray = typeHavingArray
                       };
        }

        /// <summary>
        /// Target-table form: TypeHavingArray stays null. TargetTableType and
        /// TargetTableTypePropertyName have private setters, so after this call only the settable
        /// properties can change.
        /// </summary>
        public static ForeignKeyDefinition Create(
            TableMapping tableMapping,
            string sourcePropertyName,
            Type targetTableType,
            string targetTableTypePropertyName,
            Type manyToManyType)
        {
            return new ForeignKeyDefinition
                       {
                           TableMappingProp = tableMapping,
                           SourcePropertyName = sourcePropertyName,
                           TargetTableType = targetTableType,
                           TargetTableTypePropertyName = targetTableTypePropertyName,
                           ManyToManyType = manyToManyType
                       };
        }
    }
}
