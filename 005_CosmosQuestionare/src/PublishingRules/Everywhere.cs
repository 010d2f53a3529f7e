/*
 * Publishes to every store with no settings. Its comparer treats all Everywhere rules as one, by
 * exact type and one shared hash code.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// Publishes the checklist to every store; it holds no settings.
    /// </summary>
    public class Everywhere : PublishingRuleBase
    {
        public override IEqualityComparer<IPublishingRule> Comparer { get => new TEverywhereComparer(); set => throw new NotImplementedException(); }
    }

    public class TEverywhereComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            // Only exact Everywhere instances match; a subclass or any other rule type never
            // compares equal.
            return x.GetType() == typeof(Everywhere) && y.GetType() == typeof(Everywhere);
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(Everywhere))
            {
                // All Everywhere rules share one hash code, so a hash set keeps just one of them.
                return typeof(Everywhere).GetHashCode();
            }
            return h.GetHashCode();
        }
    }
}
