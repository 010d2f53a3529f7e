/*
 * Lists the two questionnaire modes; Template is the default zero value.
 */
namespace Cosmos.Questionare
{

    public enum QuestionareMode
    {
        Template,
        Live
    }
}
