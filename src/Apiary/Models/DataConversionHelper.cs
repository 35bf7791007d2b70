/*
 * Unix seconds are counted from a UTC epoch; both reverse methods return UTC times.
 */
using System;

namespace Apiary.Models
{
    /// <summary>
    /// Conversions between DateTime and Unix seconds.
    /// </summary>
    public static class DataConversionHelper
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int ConvertDateTime2Unix(DateTime dateTime)
        {
            // Local or unspecified input is moved to UTC first, and the cast drops fractions, so
            // 90.7 s gives 90.
            return (int)(dateTime.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static DateTime ConvertUnix2DateTime(int unixTime)
        {
            return Epoch.AddSeconds(unixTime);
        }

        public static DateTime GetUtcTimeFromEpoch(int epoch)
        {
            return Epoch.AddSeconds(epoch);
        }
    }
}
