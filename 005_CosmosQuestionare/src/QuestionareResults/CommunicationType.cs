/*
 * Lists communication channels; Mail is an alias equal to Email, not a third value.
 */
namespace Cosmos.Questionare.QuestionareResults
{
    public enum CommunicationType
    {
        Email,
        SMS,
        Mail = Email
    }
}
