/*
 * Declares an include-checklist item: a read-only template Id plus editable text and mandatory
 * flag.
 */
namespace Cosmos.Questionare
{
    public interface IIncludeChecklistQuestionareQuestionItem
    {
        int QuestionareTemplateId { get; }
        string Text { get; set; }
        bool IsMandatory { get; set; }
    }
}
