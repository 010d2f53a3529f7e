/*
 * Holds one workflow action registry entry: a display name, the unique id that selects it, and the
 * assembly-qualified name of the action type. The manager resolves that name with Type.GetType.
 * All three are set once in the constructor.
 */
namespace Cosmos.Questionare
{
    public class AvailableWorkFlowActionItem
    {
        protected string _friendlyName;
        protected string _uniqueId;
        protected string _ruleType;

        public AvailableWorkFlowActionItem(string inFriendlyName, string inUniqueId, string inRuleType)
        {
            _friendlyName = inFriendlyName;
            _uniqueId = inUniqueId;
            _ruleType = inRuleType;
        }

        #region Properties

        public string FriendlyName
        {
            get { return _friendlyName; }
        }

        public string UniqueId
        {
            get { return _uniqueId; }
        }

        public string RuleType
        {
            get { return _ruleType; }
        }

        #endregion
    }
}
