/*
 * Keyed list of workflow actions that creates actions from registered type ids when loading XML.
 * It hands the owning step to any action that implements IQuestionareStepDependant. Initialise
 * stores the step and passes it to the actions already in the list, and Add and Insert pass it to
 * each new action. An action added before Initialise receives a null step until Initialise runs.
 */
using System;

using System.Xml.Serialization;

using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
    [Serializable]
    public class QuestionareWorkFlowActionList : IndexedDictionary<QuestionareWorkFlowAction>, IIndexedDictionaryItemFactory<QuestionareWorkFlowAction>, IQuestionareStepDependant
    {
        private IQuestionareStep _step;

        public QuestionareWorkFlowActionList()
        {
            Factory = this;
        }

        public override void Add(string key, QuestionareWorkFlowAction value)
        {
            base.Add(key, value);
            if (value is IQuestionareStepDependant)
            {
                (value as IQuestionareStepDependant).Initialise(_step);
            }
        }

        public override void Insert(int inIndex, QuestionareWorkFlowAction inValue)
        {
            base.Insert(inIndex, inValue);
            if (inValue is IQuestionareStepDependant)
            {
                (inValue as IQuestionareStepDependant).Initialise(_step);
            }
        }

        /// <summary>
        /// Type names are unique ids registered with AvailableWorkFlowActionManager.Current.
        /// CanCreateInstance checks that an id is registered, and GetTypeName maps an instance's
        /// runtime type back to its id.
        /// </summary>
        public QuestionareWorkFlowAction CreateInstance(string inTypeName)
        {
            return (QuestionareWorkFlowAction)AvailableWorkFlowActionManager.Current.CreateRuleFromUniqueId(inTypeName);
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return AvailableWorkFlowActionManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
        }

        public string GetTypeName(QuestionareWorkFlowAction inInstance)
        {
            return AvailableWorkFlowActionManager.Current.GetUniqueIdForType(inInstance.GetType());
        }

        #region IQuestionareStepDependant

        /// <summary>
        /// Stores the step for later additions and re-initialises every step-dependent action
        /// already in the list.
        /// </summary>
        public void Initialise(IQuestionareStep inStep)
        {
            _step = inStep;
            foreach (IQuestionareWorkFlowAction action in Values)
            {
                if (action is IQuestionareStepDependant)
                {
                    (action as IQuestionareStepDependant).Initialise(_step);
                }
            }
        }



        #endregion
    }
}
