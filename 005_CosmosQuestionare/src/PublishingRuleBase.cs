/*
 * Common base for publishing rules, each of which supplies its own equality comparer.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public abstract class PublishingRuleBase : IndexDictionaryItemBase, IPublishingRule
    {
        #region Properties
        public abstract IEqualityComparer<IPublishingRule> Comparer { get; set; }
        #endregion //Properties

        #region Constructor/Initialization

        public PublishingRuleBase()
        {
            // The default name is the rule's Id as text.
            Name = Id.ToString();
        }
        #endregion

    }
}
