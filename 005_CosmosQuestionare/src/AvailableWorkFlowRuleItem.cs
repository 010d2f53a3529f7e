namespace Cosmos.Questionare
{
    /// <summary>
    /// Represents a workflow rule that is available to the system.
    /// </summary>
    public class AvailableWorkFlowRuleItem
    {
        /// <summary>
        /// Values are fixed at construction; RuleType is an assembly-qualified type name that
        /// Type.GetType can load.
        /// </summary>
        protected string _friendlyName;
        protected string _uniqueId;
        protected string _ruleType;

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="inFriendlyName">The friendly name of the object.</param>
        /// <param name="inUniqueId">The unique id of the object.</param>
        /// <param name="inRuleType">The assembly qualified name of the rule type.</param>        
        public AvailableWorkFlowRuleItem(string inFriendlyName, string inUniqueId, string inRuleType)
        {
            _friendlyName = inFriendlyName;
            _uniqueId = inUniqueId;
            _ruleType = inRuleType;
        }

        /// <summary>
        /// Gets the friendly name of the object.
        /// </summary>
        public string FriendlyName
        {
            get { return _friendlyName; }
        }
        /// <summary>
        /// Gets the unique id of the object.
        /// </summary>
        public string UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// Gets the rule type.
        /// </summary>
        public string RuleType
        {
            get { return _ruleType; }
        }
    }
}
