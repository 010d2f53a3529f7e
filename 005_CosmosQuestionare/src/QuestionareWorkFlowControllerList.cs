/*
 * Keeps a step's controllers, creates each one from a Controller element when read, and ties each
 * one to the list and to the step. Initialise records the step and passes it to every controller.
 * A controller added later gets the recorded step from Add, while one added before Initialise has
 * a null step until Initialise is called.
 */
namespace Cosmos.Questionare
{
    /// <summary>
    /// The controllers of a step (or the questionnaire's loading controllers), run in order by a
    /// QuestionareWorkFlowRuleRunner. Each is written as a Controller element.
    /// </summary>
    public class QuestionareWorkFlowControllerList : IndexedDictionary<QuestionareWorkFlowController>, IIndexedDictionaryItemFactory<QuestionareWorkFlowController>, IQuestionareStepDependant
    {
        private IQuestionareStep _step;

        public QuestionareWorkFlowControllerList()
        {
            Factory = this;
        }

        public override void Add(string key, QuestionareWorkFlowController value)
        {
            base.Add(key, value);
            // Setting List lets the controller report its Index.
            value.List = this;
            value.Initialise(_step);
        }

        public QuestionareWorkFlowController CreateInstance(string inTypeName)
        {
            return new QuestionareWorkFlowController();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return inTypeName == "Controller";
        }

        public string GetTypeName(QuestionareWorkFlowController inInstance)
        {
            return "Controller";
        }

        public void Initialise(IQuestionareStep inStep)
        {
            _step = inStep;
            foreach (QuestionareWorkFlowController controller in Values)
            {
                controller.Initialise(_step);
            }
        }
    }
}
