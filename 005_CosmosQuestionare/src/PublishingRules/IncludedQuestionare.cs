/*
 * Holds the data that marks a checklist as included in a parent: the parent's live id and the
 * chain of ids. Both are read from and written to XML attributes. The comparer counts two rules
 * equal when both fields match. A static helper finds the rule on a questionnaire, and null means
 * the checklist is not included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// Marks a checklist as included in a parent checklist: the parent's live id and the
    /// ':'-separated chain of ids from the top checklist down to this one.
    /// </summary>
    public class IncludedQuestionare : PublishingRuleBase
    {
        public IncludedQuestionare()
        {
            // Starts as an empty chain, so the property is not null before any read.
            HierachyId = string.Empty;
        }

        public Guid ParentLiveQuestionareId { get; set; }

        public string HierachyId { get; set; }

        /// <summary>
        /// Returns the questionnaire's IncludedQuestionare rule, or null when it is not an included
        /// checklist.
        /// </summary>
        public static IncludedQuestionare FindIncludedQuestionareRule(IQuestionare inQuestionare)
        {
            if (inQuestionare == null || inQuestionare.PublishingPolicy == null)
            {
                return null;
            }
            // Returns the first IncludedQuestionare rule, subclasses included, or null when there
            // is none.
            return inQuestionare.PublishingPolicy.PublishingRules.Values.OfType<IncludedQuestionare>().FirstOrDefault();
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("ParentLiveQuestionareId");
            if (!string.IsNullOrEmpty(value))
                ParentLiveQuestionareId = new Guid(value);
            // A missing attribute gives an empty chain, never null.
            HierachyId = reader.GetAttribute("HierachyId") ?? string.Empty;
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("ParentLiveQuestionareId", ParentLiveQuestionareId.ToString());
            writer.WriteAttributeString("HierachyId", HierachyId);
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TIncludedQuestionareComparer(); set => throw new NotImplementedException(); }
    }

    public class TIncludedQuestionareComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            // Only exact IncludedQuestionare instances are compared; any other type pairing is
            // unequal.
            if (x.GetType() == typeof(IncludedQuestionare) && y.GetType() == typeof(IncludedQuestionare))
            {
                IncludedQuestionare includedX = (IncludedQuestionare)x;
                IncludedQuestionare includedY = (IncludedQuestionare)y;
                return includedX.ParentLiveQuestionareId == includedY.ParentLiveQuestionareId && includedX.HierachyId == includedY.HierachyId;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(IncludedQuestionare))
            {
                IncludedQuestionare included = (IncludedQuestionare)h;
                // Built from the same two fields that Equals compares, so equal rules always share
                // a hash. A null chain hashes as 0.
                return included.ParentLiveQuestionareId.GetHashCode() ^ (included.HierachyId?.GetHashCode() ?? 0);
            }
            return h.GetHashCode();
        }
    }
}
