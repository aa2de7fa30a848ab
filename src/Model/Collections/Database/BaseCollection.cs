/*
 * Gives a strongly typed view over ControlCollectionBase for items that carry a string Key. Each
 * member casts to T or forwards to the base collection, so storage stays in the base class.
 */
using System;
using System.Collections;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Model.Base;

namespace DataAccessLibrary.Model.Collections.Database
{
    /// <summary>
    /// BaseCollection member declaration.
    /// </summary>
    [Serializable]
    public class BaseCollection<T> : ControlCollectionBase where T : KeyIndexerObject
    {
        public virtual T this[int index]
        {
            // Casts the object the base Item call returns to T.
            get { return (T)Item(index); }
            set { SetItem(index, value); }
        }

        /// <summary>
        /// Returns the item with the given key if any, else null.
        /// </summary>
        /// <param name="key"></param>
        public virtual T this[string key]
        {
            get
            {
                // Linear scan from index 0 using ordinal, case-sensitive string equality on Key.
                // The first match wins, and an empty collection or no match gives null.
                for (int i = 0; i <= Count - 1; i++)
                {
                    if (this[i].Key == key)
                    {
                        return this[i];
                    }
                }
                return null;
            }
        }

        public virtual T Add(T value)
        {
            return (T)base.Add(value);
        }

        public virtual void AddRange(T[] values)
        {
            base.AddRange(values);
        }

        public virtual bool Contains(T item)
        {
            return IndexOf(item) != -1;
        }

        public virtual int IndexOf(T item)
        {
            // Searches from the end, so with the same item at positions 0 and 3 the result is 3.
            // It gives -1 when the item is absent, which Contains relies on.
            return InnerList.LastIndexOf(item);
        }

        public virtual T Insert(int index, T item)
        {
            base.Insert(index, item);
            // Returns the same instance it was given, so the call can be chained.
            return item;
        }
        public virtual void Remove(T value)
        {
            base.Remove(value);
        }
        public virtual void RemoveAt(int index)
        {
            base.RemoveAt(index);
        }
    }
}
