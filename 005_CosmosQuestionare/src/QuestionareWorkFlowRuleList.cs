/*
 * Holds a controller's rules and lets AvailableWorkFlowRuleManager.Current build them. An
 * element's type name is a rule's unique id: the id creates the rule on reading and is looked up
 * from the rule's type on writing.
 */
namespace Cosmos.Questionare
{
    /// <summary>
    /// A controller's rules, created and named through AvailableWorkFlowRuleManager.
    /// </summary>
    public class QuestionareWorkFlowRuleList : IndexedDictionary<QuestionareWorkFlowRule>, IIndexedDictionaryItemFactory<QuestionareWorkFlowRule>
    {
        public QuestionareWorkFlowRuleList()
        {
            Factory = this;
        }

        public QuestionareWorkFlowRule CreateInstance(string inTypeName)
        {
            // The cast throws if the manager creates something that is not a
            // QuestionareWorkFlowRule.
            return (QuestionareWorkFlowRule)AvailableWorkFlowRuleManager.Current.CreateRuleFromUniqueId(inTypeName);
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return AvailableWorkFlowRuleManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
        }

        public string GetTypeName(QuestionareWorkFlowRule inInstance)
        {
            return AvailableWorkFlowRuleManager.Current.GetUniqueIdForType(inInstance.GetType());
        }
    }
}
