using System.Collections.Generic;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Provides top level functionality for a questionare
    /// </summary>
    public interface IQuestionare : System.Xml.Serialization.IXmlSerializable
    {
        #region Information properties

        //top level information about the questionare

        string Name { get; set; }
        /// <summary>
        /// Texts is keyed by language code and read through SelectedLanguage.
        /// </summary>
        string Description { get; set; }
        string Tags { get; set; }
        int Sequence { get; set; }
        Dictionary<string, string> Texts { get; }
        string SelectedLanguage { get; set; }

        #endregion
        #region Manipulation methods

        /// <summary>
        /// Removes all answers and populations from the questionare.
        /// </summary>
        /// <remarks>
        /// When clearing all the steps, it also clears each question in each step.
        /// When clearing all the questions, it clears the answer properties only.
        /// </remarks>
        void Clear();

        /// <summary>
        /// Merges important properties from another questionare into this one, including it's answeredquestionares collection.
        /// </summary>
        void Merge(IQuestionare inQuestionare);

        #endregion
        #region List methods

        /// <param name="inIncludeSubSteps">
        /// true will search in all the question collections. should be slower.
        /// false will only search the top level steps.
        /// </param>
        int GetQuestionCount(bool inIncludeSubSteps);


        /// <summary>
        /// This method returns an instruction on how to load a resource. 
        /// The resource is expected to be a child of the question whose Id is provided. E.g. its answers or arbitory steps.
        /// </summary>
        QuestionareItemLoadingInstruction LoadingInstructionForItem(System.Guid inId);

        #endregion
        #region Child element collection properties

        /// <summary>
        /// Controllers that run as steps load, which can skip items or load only their children.
        /// </summary>
        QuestionareWorkFlowControllerList LoadingControllers { get; }
        /// <summary>
        /// Steps holds only the top level; AllSteps also walks the nested steps.
        /// </summary>
        QuestionareStepList Steps { get; set; }
        IEnumerable<IQuestionareStep> AllSteps();
        /// <summary>
        /// Returns the chain of steps from the top level down to the given step.
        /// </summary>
        IQuestionareStep[] GetThreadToStep(IQuestionareStep inStep);
        /// <summary>
        /// Searches by question Id through every step.
        /// </summary>
        IQuestionareQuestion FindQuestion(System.Guid inId);

        QuestionareResultList Results { get; }

        //declarative elements
        IPublishingPolicy PublishingPolicy { get; }

        #endregion
        #region Mode elements

        /// <summary>
        /// Template mode holds the design; Live mode holds a run with answers.
        /// </summary>
        QuestionareMode Mode { get; }
        IResourceManager ResourceManager { get; }

        IVariableManager VariableManager { get; }

        /// <summary>
        /// Drops the other languages and keeps only the given one, on the questionnaire and its
        /// children.
        /// </summary>
        void ConvertToSingleLanguage(string language);
        #endregion
    }
}
