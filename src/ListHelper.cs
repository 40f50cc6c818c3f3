using System;
using System.Collections;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Set and filter operations over lists.
    /// </summary>
    public static class ListHelper
    {
        /// <summary>
        /// Gets the distinct items of both sequences, first's items first.
        /// </summary>
        public static IEnumerable<T> Union<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            List<T> result = new List<T>();
            foreach (IEnumerable<T> items in new IEnumerable<T>[] { first, second })
                foreach (T item in items)
                    if (!result.Contains(item))
                        result.Add(item);
            return result;
        }

        /// <summary>
        /// Gets the items of a list that are of type T and match a predicate.
        /// </summary>
        public static IEnumerable<T> Filter<T>(IList list, Predicate<T> match)
        {
            foreach (object item in list)
                if (item is T && match((T)item))
                    yield return (T)item;
        }
    }
}
