/*
 * Registers three workflow rule types under fixed friendly names and ids, indexing each entry
 * three ways so callers can map between display name, stored id and rule type. One shared instance
 * is exposed through Current; GetUniqueIdForType turns a rule's type into its id, and
 * CreateRuleFromUniqueId reverses that by instantiating the registered type.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public class AvailableWorkFlowRuleManager
    {
        static AvailableWorkFlowRuleManager _current = new AvailableWorkFlowRuleManager();
        protected Dictionary<string, AvailableWorkFlowRuleItem> _itemsByFriendlyName;
        protected Dictionary<string, AvailableWorkFlowRuleItem> _itemsByUniqueId;
        /// <summary>
        /// Keyed by assembly-qualified name, so a lookup matches only the exact registered type,
        /// not a subclass.
        /// </summary>
        protected Dictionary<string, AvailableWorkFlowRuleItem> _itemsByRuleType;

        public static AvailableWorkFlowRuleManager Current
        {
            get { return AvailableWorkFlowRuleManager._current; }
        }

        public AvailableWorkFlowRuleManager()
        {
            _itemsByFriendlyName = new Dictionary<string, AvailableWorkFlowRuleItem>();
            _itemsByUniqueId = new Dictionary<string, AvailableWorkFlowRuleItem>();
            _itemsByRuleType = new Dictionary<string, AvailableWorkFlowRuleItem>();

            AvailableWorkFlowRuleItem item;

            // Each entry goes into all three dictionaries; because Dictionary.Add throws on a
            // duplicate key, every name, id and type must be distinct.
            item = new AvailableWorkFlowRuleItem("Conditional Branching", "ConditionalBranching", typeof(Cosmos.Questionare.QuestionareWorkFlowConditionalStepRule).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowRuleItem("Variable Branching", "VariableBranching", typeof(Cosmos.Questionare.QuestionareWorkFlowConditionalVariableRule).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowRuleItem("Pass/Fail Branching", "PassFailBranching", typeof(Cosmos.Questionare.QuestionareWorkFlowPassFailStepRule).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);
            
        }

        public Dictionary<string, AvailableWorkFlowRuleItem> ItemsByFriendlyName
        {
            get { return _itemsByFriendlyName; }
        }

        public Dictionary<string, AvailableWorkFlowRuleItem> ItemsByUniqueId
        {
            get { return _itemsByUniqueId; }
        }

        public string GetUniqueIdForType(Type inType)
        {
            // An unregistered type throws KeyNotFoundException rather than returning null.
            return _itemsByRuleType[inType.AssemblyQualifiedName].UniqueId;
        }

        public object CreateRuleFromUniqueId(string inUniqueId)
        {
            // An unknown id throws KeyNotFoundException; the type needs a public parameterless
            // constructor, otherwise GetConstructor returns null and Invoke fails.
            return (Type.GetType(_itemsByUniqueId[inUniqueId].RuleType).GetConstructor(Type.EmptyTypes).Invoke(null));
        }

    }
}
