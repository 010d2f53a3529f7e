/*
 * Holds a publishing rule that limits how many times a checklist may run. RecurType chooses
 * between no limit and a fixed number of runs, and RecurCount carries that number. The rule
 * round-trips through XML attributes on its element. TRecurringComparer treats two such rules as
 * equal when both settings match, so duplicates can be found by value rather than by reference.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// How often a checklist can be run in its window: without limit, or RecurCount times.
    /// </summary>
    public class Recurring : PublishingRuleBase
    {
        public enum RecurrenceType
        {
            Unlimited = 0,
            RunXTimes = 1
        }

        /// <summary>
        /// A new rule starts unlimited; RecurCount stays 0 until it is set or read.
        /// </summary>
        public Recurring()
        {
            RecurType = RecurrenceType.Unlimited;
        }

        public RecurrenceType RecurType { get; set; }

        public int RecurCount { get; set; }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("RecurType");
            if (!string.IsNullOrEmpty(value))
                RecurType = (RecurrenceType)Enum.Parse(typeof(RecurrenceType), value);
            value = reader.GetAttribute("RecurCount");
            if (!string.IsNullOrEmpty(value))
                RecurCount = int.Parse(value);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("RecurType", ((int)RecurType).ToString());
            writer.WriteAttributeString("RecurCount", RecurCount.ToString());
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TRecurringComparer(); set => throw new NotImplementedException(); }
    }

    public class TRecurringComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            // Only exact Recurring instances can compare equal; a subclass or any other rule type
            // gives false.
            if (x.GetType() == typeof(Recurring) && y.GetType() == typeof(Recurring))
            {
                Recurring recurringX = (Recurring)x;
                Recurring recurringY = (Recurring)y;
                return recurringX.RecurType == recurringY.RecurType && recurringX.RecurCount == recurringY.RecurCount;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(Recurring))
            {
                Recurring recurring = (Recurring)h;
                return recurring.RecurType.GetHashCode() ^ recurring.RecurCount.GetHashCode();
            }
            return h.GetHashCode();
        }
    }
}
