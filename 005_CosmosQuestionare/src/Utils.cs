/*
 * Wraps number and date parsing so that callers parse with invariant culture and get false instead
 * of an exception on bad input.
 */
using System;
using System.Globalization;

namespace Cosmos.Questionare
{
  public class Utils
  {
    public static bool ParseDecimal(string input, out decimal value)
    {
      value = default(decimal);
      return decimal.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    public static bool ParseInt(string input, out int value)
    {
      value = 0;
      return int.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    public static bool ParseDate(string input, out DateTime result)
    {
      result = DateTime.MinValue;
      // Requires exactly year-month-day, a literal T, and hours:minutes:seconds, with no fraction
      // of a second and no time zone.
      return DateTime.TryParseExact(input, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }
  }
}
