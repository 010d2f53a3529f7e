/*
 * Declares a dictionary item that owns a get-only list of publishing rules.
 */
namespace Cosmos.Questionare
{
    public interface IPublishingPolicy
        : IIndexedDictionaryItem
   {
        PublishingRuleList PublishingRules { get; }
   }
}
