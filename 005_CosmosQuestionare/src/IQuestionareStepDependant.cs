/*
 * Declares a hook for objects that must be initialised with a questionnaire step.
 */
namespace Cosmos.Questionare
{
    public interface IQuestionareStepDependant
    {
        void Initialise(IQuestionareStep inStep);
    }
}
