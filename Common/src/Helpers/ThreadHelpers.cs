using System;
using System.Threading.Tasks;

namespace Common.Helpers
{
    public static class ThreadHelpers
    {
        /// <summary>
        /// Waits without blocking the calling thread, so the dispatcher can render in between.
        /// With no time given it only yields for a millisecond.
        /// </summary>
        public static Task Sleep(TimeSpan? time = null)
        {
            return Task.Delay(time ?? TimeSpan.FromMilliseconds(1));
        }
    }
}
