/*
 * Acts as its own item factory, mapping XML type names to publishing rule types through the
 * registry's unique ids.
 */
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public class PublishingRuleList : IndexedDictionary<PublishingRuleBase>, IIndexedDictionaryItemFactory<PublishingRuleBase>
    {
        public PublishingRuleList()
        {
            // Registering itself as the factory lets the dictionary create rules while reading
            // XML.
            Factory = this;
        }

        public PublishingRuleBase CreateInstance(string inTypeName)
        {
            return (PublishingRuleBase)AvailablePublishingRuleManager.Current.CreateRuleFromUniqueId(inTypeName);
        }

        public bool CanCreateInstance(string inTypeName)
        {
            // Reports whether the registry holds a rule type for the id.
            return AvailablePublishingRuleManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
        }

        public string GetTypeName(PublishingRuleBase inInstance)
        {
            return AvailablePublishingRuleManager.Current.GetUniqueIdForType(inInstance.GetType());
        }
    }
}
