/*
 * Holds a mutable progress snapshot: current item index, total item count and a default loading
 * duration, all stored exactly as passed.
 */
using System;

namespace Common.Shared
{
    public class EstimatedTimeObject
    {
        /// <summary>
        /// Nothing is checked, so a negative index, an index past the total, or a zero total is
        /// kept unchanged.
        /// </summary>
        public EstimatedTimeObject(int currentIndex, int totalItems, TimeSpan defaultLoadingTime)
        {
            this.CurrentIndex = currentIndex;
            this.TotalItems = totalItems;
            this.DefaultLoadingTime = defaultLoadingTime;
        }

        public int CurrentIndex { get; set; }
        public int TotalItems { get; set; }
        public TimeSpan DefaultLoadingTime { get; set; }
    }
}
