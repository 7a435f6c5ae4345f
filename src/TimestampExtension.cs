/*
 * Converts between DateTime and whole seconds counted from 1970-01-01, with no time-zone
 * conversion.
 */
using System;
using UnityEngine;

namespace Blaze
{
    public static class TimestampExtension
    {
        public static int ToTimestamp(this DateTime time)
        {
            // The cast drops fractional seconds, so 1970-01-02 00:00:00.9 gives 86400.
            return (int) (time - mBeginTime).TotalSeconds;
        }

        public static DateTime ToDateTime(int timestamp)
        {
            return mBeginTime.AddSeconds(timestamp);
        }

        public static TimeSpan ToTimeSpan(long ticks)
        {
            return new TimeSpan(ticks);
        }

        private static readonly DateTime mBeginTime = new DateTime(1970, 1, 1);

    }
}
