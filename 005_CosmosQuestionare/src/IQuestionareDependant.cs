/*
 * Declares a hook for objects that must be initialised with a questionnaire instance.
 */
namespace Cosmos.Questionare
{
    public interface IQuestionareDependant
    {
        void Initialise(IQuestionare inQuestionare);
    }
}
