/*
 * Dictionary of table mappings keyed by string. The delete utility indexes it by type name. It
 * carries the MergeTableFromObject passed to its constructor, which cannot be changed afterwards.
 */
namespace DataAccessLibrary.Database.FromXml.TableMappings
{
    using System.Collections.Generic;

    public class TableMappingsType : Dictionary<string, TableMapping>
    {
        public TableMappingsType(
            MergeTableFromObject parentMergeTableFromObject)
        {
            this.ParentMergeTableFromObject = parentMergeTableFromObject;
        }

        public MergeTableFromObject ParentMergeTableFromObject { get; }
    }
}
