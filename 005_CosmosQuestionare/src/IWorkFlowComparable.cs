/*
 * Declares equal, less-than and greater-than tests against a string value, applied to either the
 * answer or the proposed answer.
 */
namespace Cosmos.Questionare
{
    public interface IWorkFlowComparable
    {
        bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer);
        bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer);
        bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer);
    }
}
