using System;
using System.Threading.Tasks;
using Common.Helpers;

namespace Common.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The date alone, at midnight, so two times on one day compare equal.
        /// </summary>
        public static DateTime GetDay(this DateTime dateTime) => dateTime.Date;

        public static DateTime? GetDay(this DateTime? dateTime) => dateTime?.Date;

        /// <summary>
        /// Day/month/year, as "05/03/2024".
        /// </summary>
        public static string FormatDate(this DateTime dateTime) => dateTime.ToString("dd/MM/yyyy");

        /// <summary>
        /// Empty for no date.
        /// </summary>
        public static string FormatDate(this DateTime? dateTime) => dateTime?.FormatDate() ?? string.Empty;

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToTimeStamp(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();

        public static TimeSpan ToTimeSpan(this long ticks) => TimeSpan.FromTicks(ticks);

        /// <summary>
        /// Awaitable wait of this length, as ThreadHelpers.Sleep.
        /// </summary>
        public static Task Sleep(this TimeSpan time) => ThreadHelpers.Sleep(time);
    }
}
