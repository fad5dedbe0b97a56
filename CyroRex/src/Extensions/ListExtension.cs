/*
 * Sorts and disposes collections in place. The two bubble sorts work on a non-generic IList of
 * IComparable items and swap neighbours by removing one and inserting it again. The
 * ObservableCollection sorts build the target order with LINQ and then move items one at a time,
 * so bound views see individual moves rather than a reset. The dispose helpers call Dispose on
 * each IDisposable item, and the collection variant then empties the collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyroRex.Extensions
{
    public static class ListExtension
    {
        /// <summary>
        /// Each pass carries the smallest remaining item to index i. Items must implement
        /// IComparable, or the cast throws.
        /// </summary>
        public static void BubbleSortDescending(this IList o)
        {
            for (int i = o.Count - 1; i >= 0; i--)
            {
                for (int j = 1; j <= i; j++)
                {
                    var o1 = o[j - 1];
                    var o2 = o[j];
                    // Negating CompareTo swaps when o1 is the smaller item. For [1,3],
                    // 1.CompareTo(3) is -1, negated to 1, so 1 is removed and inserted again at
                    // index 1, giving [3,1].
                    if ((-1 * ((IComparable)o1).CompareTo(o2)) > 0)
                    {
                        o.Remove(o1);
                        o.Insert(j, o1);
                    }
                }
            }
        }
        public static void BubbleSortAscending(this IList o)
        {
            for (int i = o.Count - 1; i >= 0; i--)
            {
                for (int j = 1; j <= i; j++)
                {
                    var o1 = o[j - 1];
                    var o2 = o[j];
                    if (((IComparable)o1).CompareTo(o2) > 0)
                    {
                        o.Remove(o1);
                        o.Insert(j, o1);
                    }
                }
            }
        }

        public static void DisposeEnumerables<T>(this IEnumerable<T> source)
        {
            foreach (T item in source)
            {
                if (item is IDisposable)
                {
                    (item as IDisposable).Dispose();
                }
            }
        }

        public static void DisposeObservableCollection<T>(this ObservableCollection<T> source)
        {
            //Clean up if there are any pending tasks for example
            source.DisposeEnumerables();

            source.Clear();
        }
        public static void Sort<TSource, TKey>(this ObservableCollection<TSource> collection, Func<TSource, TKey> keySelector)
        {
            List<TSource> sortedList = collection.OrderBy(keySelector).ToList();
            // Items before index i are already in place, so moving sortedList[i] to i never
            // disturbs them.
            for (int i = 0; i < sortedList.Count(); ++i)
            {
                if (collection.IndexOf(sortedList[i]) != i)
                {
                    collection.Move(collection.IndexOf(sortedList[i]), i);
                }
            }

            sortedList.Clear();
        }

        public static void SortDesc<TSource, TKey>(this ObservableCollection<TSource> collection, Func<TSource, TKey> keySelector)
        {
            List<TSource> sortedList = collection.OrderByDescending(keySelector).ToList();
            for (int i = 0; i < sortedList.Count(); ++i)
            {
                if (collection.IndexOf(sortedList[i]) != i)
                {
                    collection.Move(collection.IndexOf(sortedList[i]), i);
                }
            }

            sortedList.Clear();
        }
    }
}
