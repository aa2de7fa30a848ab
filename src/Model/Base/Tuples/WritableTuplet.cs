/*
 * Mutable tuples of one to five items. Each arity extends the one below and adds its own item to
 * the Items sequence. Equals, GetHashCode and ToString all work from that sequence, so an arity
 * only has to override Items. Because items can change, a tuple's hash changes with them, and a
 * tuple changed while it is a dictionary key or in a set may no longer be found there.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DataAccessLibrary.Model.Base.Tuples
{
    /// <summary>
    /// A tuple whose items can be set. Each arity derives from the one below, and two tuples are
    /// equal when their items are (arrays item by item).
    /// </summary>
    public class WritableTuplet<T1>
    {
        public WritableTuplet()
        {
        }

        public WritableTuplet(T1 item1)
        {
            Item1 = item1;
        }

        public T1 Item1 { get; set; }

        /// <summary>
        /// Lets the item type be inferred from the argument.
        /// </summary>
        public static WritableTuplet<T1> Create(T1 item1)
        {
            return new WritableTuplet<T1>(item1);
        }

        /// <summary>
        /// Yields the items in order; each derived arity yields the base items first, then its own.
        /// </summary>
        protected virtual IEnumerable<object> Items()
        {
            yield return Item1;
        }

        public override bool Equals(object obj)
        {
            // Tuples of different arity or type arguments are never equal, because the runtime
            // types must match. That match also makes both item sequences the same length in the
            // loop below.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }
            using (IEnumerator<object> mine = Items().GetEnumerator(), other = ((WritableTuplet<T1>)obj).Items().GetEnumerator())
            {
                while (mine.MoveNext() && other.MoveNext())
                {
                    if (!ItemEquals(mine.Current, other.Current))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool ItemEquals(object a, object b)
        {
            // Arrays are compared item by item, so two int arrays holding 1, 2 are equal even
            // though they are different objects. Anything else goes to object.Equals, which also
            // makes two nulls equal.
            if (a is Array arrayA && b is Array arrayB)
            {
                return StructuralComparisons.StructuralEqualityComparer.Equals(arrayA, arrayB);
            }
            return Equals(a, b);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (object item in Items())
            {
                // Folds in each item in order as hash * 31 + item hash, counting null as 0 and
                // hashing arrays by their items, so tuples that are equal under Equals hash alike.
                // For the ints (1, 2): 17 * 31 + 1 = 528, then 528 * 31 + 2 = 16370.
                hash = hash * 31 + (item is Array array ? StructuralComparisons.StructuralEqualityComparer.GetHashCode(array) : item?.GetHashCode() ?? 0);
            }
            return hash;
        }

        public override string ToString()
        {
            // Each item is written with its own ToString, and a null is written as empty: (1, ,
            // x).
            return "(" + string.Join(", ", Items()) + ")";
        }
    }

    public class WritableTuplet<T1, T2> : WritableTuplet<T1>
    {
        public WritableTuplet()
        {
        }

        public WritableTuplet(T1 item1, T2 item2) : base(item1)
        {
            Item2 = item2;
        }

        public T2 Item2 { get; set; }

        public static WritableTuplet<T1, T2> Create(T1 item1, T2 item2)
        {
            return new WritableTuplet<T1, T2>(item1, item2);
        }

        protected override IEnumerable<object> Items()
        {
            foreach (object item in base.Items())
            {
                yield return item;
            }
            yield return Item2;
        }
    }

    public class WritableTuplet<T1, T2, T3> : WritableTuplet<T1, T2>
    {
        public WritableTuplet()
        {
        }

        public WritableTuplet(T1 item1, T2 item2, T3 item3) : base(item1, item2)
        {
            Item3 = item3;
        }

        public T3 Item3 { get; set; }

        public static WritableTuplet<T1, T2, T3> Create(T1 item1, T2 item2, T3 item3)
        {
            return new WritableTuplet<T1, T2, T3>(item1, item2, item3);
        }

        protected override IEnumerable<object> Items()
        {
            foreach (object item in base.Items())
            {
                yield return item;
            }
            yield return Item3;
        }
    }

    public class WritableTuplet<T1, T2, T3, T4> : WritableTuplet<T1, T2, T3>
    {
        public WritableTuplet()
        {
        }

        public WritableTuplet(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3)
        {
            Item4 = item4;
        }

        public T4 Item4 { get; set; }

        public static WritableTuplet<T1, T2, T3, T4> Create(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            return new WritableTuplet<T1, T2, T3, T4>(item1, item2, item3, item4);
        }

        protected override IEnumerable<object> Items()
        {
            foreach (object item in base.Items())
            {
                yield return item;
            }
            yield return Item4;
        }
    }

    public class WritableTuplet<T1, T2, T3, T4, T5> : WritableTuplet<T1, T2, T3, T4>
    {
        public WritableTuplet()
        {
        }

        public WritableTuplet(T1 item1, T2 item2, T3 item3, T4 item4, T5 fifth) : base(item1, item2, item3, item4)
        {
            Fifth = fifth;
        }

        public T5 Fifth { get; set; }

        public static WritableTuplet<T1, T2, T3, T4, T5> Create(T1 item1, T2 item2, T3 item3, T4 item4, T5 fifth)
        {
            return new WritableTuplet<T1, T2, T3, T4, T5>(item1, item2, item3, item4, fifth);
        }

        protected override IEnumerable<object> Items()
        {
            foreach (object item in base.Items())
            {
                yield return item;
            }
            yield return Fifth;
        }
    }
}
