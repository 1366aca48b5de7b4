using System.Collections.Generic;
using System.Linq;

namespace Common.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Both lists are sorted in place, so the callers' lists are reordered. Duplicates count,
        /// so {"a","a","b"} does not equal {"a","b","b"}.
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
    }
}
