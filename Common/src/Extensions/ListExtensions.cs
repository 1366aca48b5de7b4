/*
 * Small helpers for list comparison and null-tolerant emptiness, count and conversion checks on
 * sequences.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Common.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Two null lists count as equal and one null does not; otherwise both lists are sorted in
        /// place before an ordered comparison, so callers see their lists reordered and duplicates
        /// must match in number.
        /// </summary>
        public static bool IsEqualList(this List<string> firstList, List<string> secondList)
        {
            if (firstList == null && secondList == null)
            {
                return true;
            }

            if (firstList == null || secondList == null)
            {
                return false;
            }

            if (firstList.Count != secondList.Count)
            {
                return false;
            }

            firstList.Sort();
            secondList.Sort();

            return firstList.SequenceEqual(secondList);
        }

        /// <summary>
        /// True for a null or empty sequence.
        /// </summary>
        public static bool IsEmpty(this IEnumerable source)
        {
            if (source == null)
            {
                return true;
            }

            // Collections answer from Count without enumerating; other sequences advance at most
            // one element.
            if (source is ICollection collection)
            {
                return collection.Count == 0;
            }

            IEnumerator enumerator = source.GetEnumerator();
            try
            {
                return !enumerator.MoveNext();
            }
            finally
            {
                (enumerator as System.IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// A null source counts as empty, so this returns false for null.
        /// </summary>
        public static bool IsNotEmpty(this IEnumerable source) => !source.IsEmpty();

        /// <summary>
        /// True for a sequence of exactly one item.
        /// </summary>
        public static bool HasOneItem<T>(this IEnumerable<T> source) => source != null && source.Take(2).Count() == 1;

        /// <summary>
        /// A null source produces an empty collection rather than an exception.
        /// </summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => new ObservableCollection<T>(source ?? Enumerable.Empty<T>());

        /// <summary>
        /// The list itself, or a new empty one in place of null.
        /// </summary>
        public static List<T> Initialize<T>(this List<T> list) => list ?? new List<T>();
    }
}
