using System;
using GarriRa.Collection;

namespace GarriRa
{
    /// <summary>
    /// Six-field cron expression: seconds, minutes, hours, day of month, month, day of week, for
    /// example "0 30 14 ? * MON,WED". A field holds "*", a value, a range "a-b", a step "*/n",
    /// "a/n" or "a-b/n", or a comma list of these. Months take JAN-DEC, days of week 1-7 or
    /// SUN-SAT (1 is Sunday). "?" in the day-of-month or day-of-week field leaves that field free.
    /// A day matches when both day fields hold it.
    /// </summary>
    public class CronExpression
    {
        private static readonly string[] MonthNames = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        private static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

        // Allowed range and names of each field, in field order.
        private static readonly int[] Min = { 0, 0, 0, 1, 1, 1 };
        private static readonly int[] Max = { 59, 59, 23, 31, 12, 7 };
        private static readonly string[][] Names = { null, null, null, null, MonthNames, DayNames };

        // Triggers are searched at most this many years ahead.
        private const int MaxYearsAhead = 10;

        private readonly TreeSet[] _fields = new TreeSet[6];

        public CronExpression(string cronExpression)
        {
            var parts = (cronExpression ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 6)
                throw new FormatException($"Cron expression '{cronExpression}' must have six fields.");
            for (int i = 0; i < 6; i++)
            {
                string field = parts[i].ToUpperInvariant();
                if (field == "?" && (i == 3 || i == 5)) field = "*";
                _fields[i] = ParseField(field, Min[i], Max[i], Names[i]);
            }
        }

        /// <summary>
        /// True when some trigger t of the expression has t &lt;= time &lt; t + minutes.
        /// </summary>
        public static bool IsTimeBetweenCronTriggerAndDuration(DateTime time, CronExpression cronExpression, int minutes)
        {
            // The first trigger after time - minutes is the earliest that can still cover time.
            var trigger = cronExpression.GetNextValidTimeAfter(time.AddMinutes(-minutes));
            return trigger != null && trigger.Value <= time;
        }

        /// <summary>
        /// Finds the window opened by the last start trigger at or before storeTime. It ends
        /// durationMinutes later, or without a duration at the next end trigger after the start.
        /// Returns whether storeTime falls before that end; both bounds are null when the start
        /// expression has no trigger to look back to.
        /// </summary>
        public static bool CalculateScheduleWindow(int? durationMinutes, CronExpression startCronExpression, CronExpression endCronExpression,
                                                   DateTime storeTime, out DateTimeOffset? windowStart, out DateTimeOffset? windowEnd)
        {
            windowStart = null;
            windowEnd = null;
            var start = startCronExpression.GetTimeAtOrBefore(storeTime);
            if (start == null) return false;

            var end = durationMinutes != null
                      ? start.Value.AddMinutes(durationMinutes.Value)
                      : endCronExpression.GetNextValidTimeAfter(start.Value);
            windowStart = new DateTimeOffset(start.Value);
            if (end == null) return false;

            windowEnd = new DateTimeOffset(end.Value);
            return storeTime < end.Value;
        }

        /// <summary>
        /// Parses one field into the set of values it allows.
        /// </summary>
        private static TreeSet ParseField(string field, int min, int max, string[] names)
        {
            var set = new TreeSet();
            foreach (string part in field.Split(','))
            {
                int from = min, to = max, step = 1, pos = 1;
                if (!part.StartsWith("*"))
                {
                    var value = GetValue(part, 0, min, max, names);
                    from = to = value.theValue;
                    pos = value.pos;
                    if (pos < part.Length && part[pos] == '-')
                    {
                        value = GetValue(part, pos + 1, min, max, names);
                        to = value.theValue;
                        pos = value.pos;
                    }
                    // "a/n" runs from a to the top of the field.
                    else if (pos < part.Length && part[pos] == '/') to = max;
                }
                if (pos < part.Length && part[pos] == '/')
                {
                    var value = GetValue(part, pos + 1, 1, max, null);
                    step = value.theValue;
                    pos = value.pos;
                }
                if (pos != part.Length || from > to)
                    throw new FormatException($"Cron field '{field}' is not valid.");
                for (int i = from; i <= to; i += step) set.Add(i);
            }
            return set;
        }

        /// <summary>
        /// Reads a number or a three-letter name at pos; the result holds the value and the position
        /// after it.
        /// </summary>
        private static ValueSet GetValue(string s, int pos, int min, int max, string[] names)
        {
            int end = pos;
            while (end < s.Length && char.IsDigit(s[end])) end++;
            int value;
            if (end > pos)
                value = int.Parse(s.Substring(pos, end - pos));
            else
            {
                // Names are numbered from 1, like the months and days they stand for.
                end = pos + 3;
                value = names != null && end <= s.Length ? Array.IndexOf(names, s.Substring(pos, 3)) + 1 : 0;
                if (value == 0) throw new FormatException($"Cron value '{s}' is not valid.");
            }
            if (value < min || value > max)
                throw new FormatException($"Cron value '{s}' is out of range {min}-{max}.");
            return new ValueSet { theValue = value, pos = end };
        }

        /// <summary>
        /// Next value in the set at or above value, or -1 when the field has to carry over.
        /// </summary>
        private static int NextIn(TreeSet set, int value)
        {
            var tail = set.TailSet(value);
            return tail.Count > 0 ? tail.First() : -1;
        }

        /// <summary>
        /// First trigger strictly after the given time, in whole seconds, or null when there is
        /// none within MaxYearsAhead years. Each field that does not match moves the time to the
        /// next value it allows, carrying into the field above when it has none left.
        /// </summary>
        private DateTime? GetNextValidTimeAfter(DateTime after)
        {
            var t = after.AddTicks(-(after.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(1);
            int lastYear = after.Year + MaxYearsAhead;
            while (t.Year <= lastYear)
            {
                int month = NextIn(_fields[4], t.Month);
                if (month != t.Month)
                {
                    t = t.Date.AddDays(1 - t.Day).AddMonths((month < 0 ? 13 : month) - t.Month);
                    continue;
                }
                if (!_fields[3].Contains(t.Day) || !_fields[5].Contains((int)t.DayOfWeek + 1))
                {
                    t = t.Date.AddDays(1);
                    continue;
                }
                int hour = NextIn(_fields[2], t.Hour);
                if (hour != t.Hour)
                {
                    t = t.Date.AddHours(hour < 0 ? 24 : hour);
                    continue;
                }
                int minute = NextIn(_fields[1], t.Minute);
                if (minute != t.Minute)
                {
                    t = t.Date.AddHours(t.Hour).AddMinutes(minute < 0 ? 60 : minute);
                    continue;
                }
                int second = NextIn(_fields[0], t.Second);
                if (second == t.Second) return t;
                t = t.Date.AddHours(t.Hour).AddMinutes(t.Minute).AddSeconds(second < 0 ? 60 : second);
            }
            return null;
        }

        /// <summary>
        /// Last trigger at or before the given time. It looks back over doubling spans, from one
        /// minute to about eight years, for the first that holds a trigger, then steps forward to
        /// the last trigger in it.
        /// </summary>
        private DateTime? GetTimeAtOrBefore(DateTime time)
        {
            for (var span = TimeSpan.FromMinutes(1); span.TotalDays < 366 * 8; span += span)
            {
                var found = GetNextValidTimeAfter(time - span);
                if (found == null) return null;
                if (found.Value > time) continue;
                for (var next = found; next != null && next.Value <= time; next = GetNextValidTimeAfter(next.Value))
                    found = next;
                return found;
            }
            return null;
        }
    }
}
