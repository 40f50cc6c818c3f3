using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Conversions between this machine's time and the time at another UTC offset.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// Gets the time at a UTC offset (in hours) that a local time stands for.
        /// </summary>
        public static DateTime ConvertLocalTimeToNonLocal(DateTime time, int utcOffset)
        {
            return DateTime.SpecifyKind(time.ToUniversalTime().AddHours(utcOffset), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Gets this machine's UTC offset in whole hours.
        /// </summary>
        public static int GetUtcOffsetHours()
        {
            return (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;
        }
    }
}
