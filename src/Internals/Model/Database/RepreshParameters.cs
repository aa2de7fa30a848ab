/*
 * Plain data holder with seven public string fields for element, id attribute, id parent, node,
 * save path, root and table names, and no logic.
 */
using DataAccessLibrary.Utility.Database.Visualization;

namespace DataAccessLibrary.Internals.Model.Database
{
    internal class RepreshParameters
    {
        public string ElementName;
        public string IdAttributeName;
        public string IdParentName;
        public string NodeName;
        public string PathToSave;
        public string RootName;
        public string TableName;
    }
}
