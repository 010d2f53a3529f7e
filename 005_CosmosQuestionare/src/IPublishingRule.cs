/*
 * Declares a publishing rule that carries its own settable equality comparer for rules.
 */
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public interface IPublishingRule
        : IIndexedDictionaryItem
    {
        IEqualityComparer<IPublishingRule> Comparer { get; set; }
    }
}
