using System;

namespace Cosmos.Questionare.Utility
{
    /// <summary>
    /// Time zones are stored by tz (IANA) name so that every platform can read them back.
    /// </summary>
    public interface ITimeZoneManager
    {
        /// <summary>
        /// Returns null when the name is not known.
        /// </summary>
        TimeZoneInfo GetTimeZone(string inTzName);
        bool IsValidTzTimeZoneName(string inTimeZoneId);
        string ConvertWindowsTimeZoneIdToTzName(string inWindowsTimeZoneId);
    }
}
