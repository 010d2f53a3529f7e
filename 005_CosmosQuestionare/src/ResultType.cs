namespace Cosmos.Questionare
{
    /* postcondition:
     * - 1 questionare has multiple steps
     * - 1 step has multiple questions
     */
    public enum ResultType
    {
        Questionare,
        Step,
        Question
    }
}
