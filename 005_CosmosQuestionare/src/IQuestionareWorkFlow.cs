/*
 * Declares the navigator that moves a user through questionnaire steps with Next, Back and Finish.
 * CurrentStep and HasCurrentStep expose the position, IsFinished reports completion, and Steps and
 * Results are get-only. Subscribers can react to step changes, to validation and to finishing
 * through the events. BeforeFinish takes a separate finishing handler, not the changed handler.
 */
using System;

namespace Cosmos.Questionare
{
   /// <summary>
    /// Handles the workflow of a questionare questionare. meant for the delivery side of the questionare app.
    /// </summary>
    public interface IQuestionareWorkFlow
    {
        #region Events

        event QuestionareWorkFlowChangedHandler Changed;
        event QuestionareWorkFlowChangedHandler BeforeChange;
        event QuestionareWorkFlowFinshingHandler BeforeFinish;
        event EventHandler Finished;
        event QuestionareWorkFlowChangedHandler BeforeValidation;
        event QuestionareWorkFlowValidationHandler Validation;

        #endregion

        bool IsFinished { get; }
        QuestionareStepList Steps { get; }
       QuestionareResultList Results { get; }
        bool HasCurrentStep { get; }
        QuestionareStep CurrentStep { get; set; }

        void Next();
        void Back();
        void Finish();

        /// <summary>
        /// Returns a bool, so the caller learns whether the given steps and starting step were
        /// added.
        /// </summary>
        bool AddWorkFlow(QuestionareStepList inSteps, QuestionareStep inStep);
        void EndCurrentWorkFlow();
        int GetQuestionCount();
        /// <summary>
        /// The return type is nullable, so a workflow may report no finish date.
        /// </summary>
        DateTime? GetDateFinishedUtcFromWorkflow();
        /// <summary>
        /// Settable, so the caller chooses the time zone the workflow works in.
        /// </summary>
        TimeZoneInfo ContextTimeZone { get; set; }
    }
}
