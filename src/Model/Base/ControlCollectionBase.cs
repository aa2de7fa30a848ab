/*
 * Gives subclasses protected, untyped access to CollectionBase's inner list. Every member works on
 * InnerList, which does not run CollectionBase's OnInsert, OnSet, OnRemove or OnValidate hooks, so
 * any checks a subclass puts in those hooks are bypassed here.
 */
using System;
using System.Collections;

namespace DataAccessLibrary.Model.Base
{
    /// <summary>
    /// Untyped list under BaseCollection.
    /// </summary>
    [Serializable]
    public class ControlCollectionBase : CollectionBase
    {
        protected object Item(int index)
        {
            return InnerList[index];
        }

        protected void SetItem(int index, object value)
        {
            InnerList[index] = value;
        }

        protected object Add(object value)
        {
            InnerList.Add(value);
            return value;
        }

        protected void AddRange(ICollection values)
        {
            InnerList.AddRange(values);
        }

        protected void Insert(int index, object value)
        {
            InnerList.Insert(index, value);
        }

        protected void Remove(object value)
        {
            InnerList.Remove(value);
        }
    }
}
