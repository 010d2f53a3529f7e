/*
 * Registers the questionare result types and creates result instances by reflection. The static
 * constructor builds one shared instance, exposed as Current. That instance holds three
 * dictionaries with the same entries, keyed by display name, unique id and assembly-qualified type
 * name, and all are filled through Add. GetUniqueIdForType and CreateResultFromUniqueId translate
 * between a result type and its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cosmos.Questionare
{
    public class AvailableQuestionareResultManager
    {
        static AvailableQuestionareResultManager()
        {
            _current = new AvailableQuestionareResultManager();
        }

        public AvailableQuestionareResultManager()
        {
            _itemsByFriendlyName = new Dictionary<string, AvailableQuestionareResultItem>();
            _itemsByUniqueId = new Dictionary<string, AvailableQuestionareResultItem>();
            _itemsByRuleType = new Dictionary<string, AvailableQuestionareResultItem>();
            // Unique ids are not always derived from the type name. For example,
            // "IncludedChecklistResult" selects IncludeFollowupQuestionareResult, so take ids from
            // this list rather than building them.
            Add(new AvailableQuestionareResultItem("Dynamic Questionare", "DynamicQuestionare", typeof(QuestionareResults.DynamicFollowUpQuestionare).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Dynamic Questionare Tie", "DynamicQuestionareTie", typeof(QuestionareResults.DynamicFollowUpQuestionareTie).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Send Communication", "SendCommunicationResult", typeof(QuestionareResults.SendCommunicationResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Additional Comments", "AdditionalCommentsResult", typeof(QuestionareResults.AdditionalCommentsResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Included Checklist", "IncludedChecklistResult", typeof(QuestionareResults.IncludeFollowupQuestionareResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Score Lookup Manager", "ScoreLookupManager", typeof(QuestionareResults.ScoreLookupManager).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Publish Checklists", "PublishChecklists", typeof(QuestionareResults.PublishChecklistsResult).AssemblyQualifiedName));

            Add(new AvailableQuestionareResultItem("Reporting Category", "ReportingCategory", typeof(QuestionareResults.ReportingCategoryResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Stamp Variables", "StampVariables", typeof(QuestionareResults.StampVariablesResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Action Plan", "ActionPlan", typeof(QuestionareResults.ActionPlanQuestionareResult).AssemblyQualifiedName));
            Add(new AvailableQuestionareResultItem("Perform Task", "PerformTask", typeof(QuestionareResults.PerformTaskResult).AssemblyQualifiedName));
        }

        /// <summary>
        /// Internal, so code in the same assembly can register more result types after
        /// construction. A repeated display name, id or type throws ArgumentException. If the
        /// second or third Add throws, the entry stays in the dictionaries already updated.
        /// </summary>
        internal void Add(AvailableQuestionareResultItem inItem)
        {
            _itemsByFriendlyName.Add(inItem.FriendlyName, inItem);
            _itemsByUniqueId.Add(inItem.UniqueId, inItem);
            _itemsByRuleType.Add(inItem.RuleType, inItem);
        }

        #region Properties
        public static AvailableQuestionareResultManager Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Returns the live dictionary, so callers also see entries registered later through Add.
        /// </summary>
        public Dictionary<string, AvailableQuestionareResultItem> ItemsByFriendlyName
        {
            get { return _itemsByFriendlyName; }
        }

        public Dictionary<string, AvailableQuestionareResultItem> ItemsByUniqueId
        {
            get { return _itemsByUniqueId; }
        }

        #region Methods

        public string GetUniqueIdForType(Type inType)
        {
            // For example, typeof(QuestionareResults.ActionPlanQuestionareResult) maps to
            // "ActionPlan". The key must match the assembly-qualified name exactly, or
            // KeyNotFoundException is thrown.
            return _itemsByRuleType[inType.AssemblyQualifiedName].UniqueId;
        }

        public object CreateResultFromUniqueId(string inUniqueId)
        {
            // Chains the lookup, Type.GetType, the public parameterless constructor and Invoke.
            // For "PerformTask" it returns a new PerformTaskResult. A null from either reflection
            // step makes the next call in the chain throw NullReferenceException.
            return Type.GetType(_itemsByUniqueId[inUniqueId].RuleType).GetConstructor(Type.EmptyTypes).Invoke(null);
        }

        #endregion Methods

        #endregion Properties

        #region Private Fields

        private static AvailableQuestionareResultManager _current;
        protected Dictionary<string, AvailableQuestionareResultItem> _itemsByFriendlyName;
        protected Dictionary<string, AvailableQuestionareResultItem> _itemsByUniqueId;
        protected Dictionary<string, AvailableQuestionareResultItem> _itemsByRuleType;

        #endregion
    }
}
