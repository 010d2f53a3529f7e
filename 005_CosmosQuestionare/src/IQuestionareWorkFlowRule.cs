using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Handles the various methods to setup and manipulate the resolution of questionares.
    /// </summary>

    public interface IQuestionareWorkFlowRule
        : IXmlSerializable
    {
        /// <summary>
        /// Run only when the given stage is one of its Stages flags.
        /// </summary>
        QuestionareWorkFlowRuleResult Run(IQuestionareWorkFlow inWorkFlow, WorkFlowRuleStage inStage);
        WorkFlowRuleStage Stages { get; }
    }
}
