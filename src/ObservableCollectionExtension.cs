/*
 * Adds a sorted insert to ObservableCollection that places the item with one Insert call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Finch
{
    public static class ObservableCollectionExtension
    {
        /// <summary>
        /// Assumes the collection is already sorted by the key. The scan stops at the first element
        /// not less than the key, so equal keys go before existing equals: inserting 3 into
        /// [1,3,3,5] lands at index 1.
        /// </summary>
        public static void InsertSorted<T, TKey>(this ObservableCollection<T> collection, T item, Func<T, TKey> keySelector, IComparer<TKey> comparer = null)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));
            if (comparer == null) comparer = Comparer<TKey>.Default;

            var key = keySelector(item);
            int index = 0;

            // Find the insertion point
            while (index < collection.Count && comparer.Compare(keySelector(collection[index]), key) < 0)
            {
                index++;
            }
            // Insert at the found position
            collection.Insert(index, item);
        }
    }
}
