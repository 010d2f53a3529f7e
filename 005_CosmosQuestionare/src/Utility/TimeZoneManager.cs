using System;

namespace Cosmos.Questionare.Utility
{
    /// <summary>
    /// Looks time zones up in the system's time zone data.
    /// </summary>
    public class TimeZoneManager : ITimeZoneManager
    {
        public TimeZoneInfo GetTimeZone(string inTzName)
        {
            TimeZoneInfo zone;
            return TimeZoneInfo.TryFindSystemTimeZoneById(inTzName, out zone) ? zone : null;
        }

        public bool IsValidTzTimeZoneName(string inTimeZoneId)
        {
            string windowsId;
            return inTimeZoneId == TimeZoneInfo.Utc.Id || TimeZoneInfo.TryConvertIanaIdToWindowsId(inTimeZoneId, out windowsId);
        }

        /// <summary>
        /// An id with no tz name is returned as it is.
        /// </summary>
        public string ConvertWindowsTimeZoneIdToTzName(string inWindowsTimeZoneId)
        {
            string tzName;
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(inWindowsTimeZoneId, out tzName) ? tzName : inWindowsTimeZoneId;
        }
    }
}
