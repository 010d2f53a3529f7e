/*
 * Delegate for the workflow's Changed, BeforeChange and BeforeValidation events.
 */
namespace Cosmos.Questionare
{
    public delegate void QuestionareWorkFlowChangedHandler(object sender, QuestionareWorkFlowChangedArgs e);
}
