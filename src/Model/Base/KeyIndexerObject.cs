using System;

namespace DataAccessLibrary.Model.Base
{
    /// <summary>
    /// Base of the objects kept in keyed collections (BaseCollection).
    /// </summary>
    [Serializable]
    public class KeyIndexerObject
    {
        public virtual string Key { get; set; }
    }
}
