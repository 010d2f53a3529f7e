/*
 * Holds a publishing rule made of a list of time windows, and converts durations to minutes.
 * Reading walks the element's children, builds a ScheduleItem from each ScheduleItem element and
 * skips everything else. Writing emits one such element per window, in list order.
 * TScheduleComparer flattens each window into a text key, so two schedules compare and hash by
 * their windows' settings rather than by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// Publishes the checklist on a schedule: a list of ScheduleItem windows, each written as a
    /// ScheduleItem element.
    /// </summary>
    public class Schedule : PublishingRuleBase
    {
        private List<ScheduleItem> _schedules;

        public Schedule()
        {
            _schedules = new List<ScheduleItem>();
        }

        public List<ScheduleItem> Schedules
        {
            get { return _schedules; }
        }

        /// <summary>
        /// A duration in minutes; months count as 30 days and years as 365.
        /// </summary>
        public static int GetMinutesFromTypeAndValue(DurationTypes inDurationType, int inDurationValue)
        {
            // Example: Day with 2 gives 2 * 60 * 24 = 2880 minutes, and Month with 1 gives 43200.
            // Any other duration type returns the value unchanged, taken as minutes.
            switch (inDurationType)
            {
                case DurationTypes.Hour:
                    return inDurationValue * 60;
                case DurationTypes.Day:
                    return inDurationValue * 60 * 24;
                case DurationTypes.Week:
                    return inDurationValue * 60 * 24 * 7;
                case DurationTypes.Month:
                    return inDurationValue * 60 * 24 * 30;
                case DurationTypes.Year:
                    return inDurationValue * 60 * 24 * 365;
                default:
                    return inDurationValue;
            }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // An empty element has no windows, and without this return the loop below would run on
            // into the nodes after this element.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "ScheduleItem")
                {
                    ScheduleItem item = new ScheduleItem();
                    // ScheduleItem reads only its attributes.
                    item.ReadXml(reader);
                    _schedules.Add(item);
                }
                // Skip moves past the whole current node, whether it is a ScheduleItem whose
                // attributes were just read or any other child, so each pass advances. The loop
                // stops on this element's end tag and leaves it for the caller.
                reader.Skip();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            foreach (ScheduleItem item in _schedules)
            {
                writer.WriteStartElement("ScheduleItem");
                item.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TScheduleComparer(); set => throw new NotImplementedException(); }
    }

    /// <summary>
    /// Two schedules are equal when they hold the same windows in the same order.
    /// </summary>
    public class TScheduleComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(Schedule) && y.GetType() == typeof(Schedule))
            {
                return ((Schedule)x).Schedules.Select(Key).SequenceEqual(((Schedule)y).Schedules.Select(Key));
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(Schedule))
            {
                // Keys are joined with commas, so equal schedules, which have equal key sequences,
                // always produce the same string and therefore the same hash.
                return string.Join(",", ((Schedule)h).Schedules.Select(Key)).GetHashCode();
            }
            return h.GetHashCode();
        }

        private static string Key(ScheduleItem s)
        {
            // Every field that defines a window goes into the key, separated by "|", so two
            // windows match only when all of these are equal.
            return string.Join("|", s.Type, s.StartDate, s.EndDate, s.StartTime, s.EndTime, s.StartCronDetails, s.EndCronDetails, s.DurationType, s.DurationValue, s.Enabled);
        }
    }
}
