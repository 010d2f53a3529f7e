/*
 * Registers the workflow action types and creates action instances from their unique ids. The
 * static constructor builds one shared instance, exposed as Current. Its constructor adds each
 * entry to three dictionaries, keyed by display name, unique id and assembly-qualified type name.
 * GetUniqueIdForType turns an action object's type into its id. CreateRuleFromUniqueId turns an id
 * back into a new action through the type's public parameterless constructor, so the two
 * round-trip for every registered entry.
 */
using System;
using System.Collections.Generic;
using Cosmos.Questionare.WorkFlowActions;

namespace Cosmos.Questionare
{
    public class AvailableWorkFlowActionManager
    {
        /// <summary>
        /// Runs once before first use of the class. If the instance constructor throws, every later
        /// access throws TypeInitializationException.
        /// </summary>
        static AvailableWorkFlowActionManager()
        {
            _current = new AvailableWorkFlowActionManager();
        }

        /// <summary>
        /// Public, so separate instances with their own dictionaries can be made; only Current is
        /// shared.
        /// </summary>
        public AvailableWorkFlowActionManager()
        {
            _itemsByFriendlyName = new Dictionary<string, AvailableWorkFlowActionItem>();
            _itemsByUniqueId = new Dictionary<string, AvailableWorkFlowActionItem>();
            _itemsByRuleType = new Dictionary<string, AvailableWorkFlowActionItem>();

            AvailableWorkFlowActionItem item;

            // Each entry goes into all three dictionaries with Dictionary.Add, so a second entry
            // with the same display name, id or action type throws ArgumentException and aborts
            // construction. Here the id "GotoStep" selects GotoSubStepAction.
            item = new AvailableWorkFlowActionItem("Goto Step", "GotoStep", typeof(GotoSubStepAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("End Thread", "EndThread", typeof(EndThreadAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Next Step", "NextStep", typeof(NextStepAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Pass/Fail Questions", "PassFailQuestions", typeof(PassFailAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            // The id is not built from the type name: "FollowupQuestionare" creates a
            // DynamicQuestionareAction, and "Followup Checklist" is the matching display name.
            item = new AvailableWorkFlowActionItem("Followup Checklist", "FollowupQuestionare", typeof(DynamicQuestionareAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Include Checklist", "IncludeChecklist", typeof(IncludeFollowupQuestionareAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Send Communication", "SendCommunication", typeof(SendCommunicationAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            // The display name "Finish" maps to the id "FinishWorkFlow". Lookups in
            // ItemsByUniqueId and calls to CreateRuleFromUniqueId need the id.
            item = new AvailableWorkFlowActionItem("Finish", "FinishWorkFlow", typeof(FinishWorkFlowAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Additional Comments", "AdditionalComments", typeof(AdditionalCommentsAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Set Variable", "SetVariable", typeof(SetVariableAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Set Variable From Answer", "SetVariableFromAnswer", typeof(SetVariableFromAnswerAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Set Answer From Variable", "SetAnswerFromVariable", typeof(SetAnswerFromVariableAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            // Singular and plural differ between the parts: display name "Repeat Actions", id
            // "RepeatAction", type RepeatActionsAction.
            item = new AvailableWorkFlowActionItem("Repeat Actions", "RepeatAction", typeof(RepeatActionsAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Repeat List Action", "RepeatListAction", typeof(RepeatListVariableAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            // The id "PublishChecklists" is also used by the questionare result registry, but each
            // manager keeps its own dictionaries, so the two entries do not collide.
            item = new AvailableWorkFlowActionItem("Publish Checklists", "PublishChecklists", typeof(PublishChecklistsAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailableWorkFlowActionItem("Loading Instruction", "LoadingInstruction", typeof(SetLoadingInstructionAction).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);
        }

        #region Properties
        public static AvailableWorkFlowActionManager Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Returns the live dictionary, so entries added or removed through it change what every
        /// user of that instance sees.
        /// </summary>
        public Dictionary<string, AvailableWorkFlowActionItem> ItemsByFriendlyName
        {
            get { return _itemsByFriendlyName; }
        }

        public Dictionary<string, AvailableWorkFlowActionItem> ItemsByUniqueId
        {
            get { return _itemsByUniqueId; }
        }

        #region Methods

        public string GetUniqueIdForType(Type inType)
        {
            // Requires the exact assembly-qualified name; for example, typeof(NextStepAction)
            // yields "NextStep". An unregistered or differently versioned type throws
            // KeyNotFoundException, and a null argument throws NullReferenceException.
            return _itemsByRuleType[inType.AssemblyQualifiedName].UniqueId;
        }

        public object CreateRuleFromUniqueId(string inUniqueId)
        {
            // Chains the lookup, Type.GetType, GetConstructor and Invoke, so "EndThread" returns a
            // new EndThreadAction. An unknown id throws KeyNotFoundException, and a null from
            // either reflection step makes the following call throw NullReferenceException.
            return Type.GetType(_itemsByUniqueId[inUniqueId].RuleType).GetConstructor(Type.EmptyTypes).Invoke(null);
        }

        #endregion Methods

        #endregion Properties

        #region Private Fields

        private static AvailableWorkFlowActionManager _current;
        protected Dictionary<string, AvailableWorkFlowActionItem> _itemsByFriendlyName;
        protected Dictionary<string, AvailableWorkFlowActionItem> _itemsByUniqueId;
        /// <summary>
        /// Keyed by assembly-qualified type name. No public property exposes it, and only
        /// GetUniqueIdForType reads it.
        /// </summary>
        protected Dictionary<string, AvailableWorkFlowActionItem> _itemsByRuleType;

        #endregion
    }
}
