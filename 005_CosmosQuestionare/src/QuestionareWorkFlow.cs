/*
 * Walks a user through a questionnaire's steps. The current position is a step list plus an index
 * into it. Moving forward validates the step being left, commits its answers and pushes that
 * position onto a step stack that Back pops. AddWorkFlow enters a nested step list and saves the
 * outer list, index and rule runner in a state bag on a second stack; EndCurrentWorkFlow pops the
 * bag to resume the outer list. Finish validates, replays PostRun rules once per activated step
 * and raises Finished. WriteXml and ReadXml save and restore everything in one fixed element
 * order, and the object registers itself as the resolver for variable names containing
 * CurrentStep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using Cosmos.Questionare.Utility;
using Cosmos.CalsaRo.Core.IoC;
using Newtonsoft.Json;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
	/// <summary>
	/// Navigation state is the pair _currentSteps and _currentStepIndex; the two stacks and the
	/// step log record how that position was reached, so they must be changed together.
	/// </summary>
	[Serializable]
	public class QuestionareWorkFlow : IQuestionareWorkFlow, IXmlSerializable, IReportedElement, IVariableResolver
	{
		public System.Guid LiveHeaderId { get; set; }
		public System.Guid PublishedHeaderId { get; set; }
		public bool LiveLocally { get; set; }
		/// <summary>
		/// Serves three purposes: the XML attribute holding the current step id, the key under
		/// which this object registers with the variable manager, and the prefix that
		/// ResolveVariableName strips before delegating to the current step.
		/// </summary>
		public const string CurrentStepVariableName = "CurrentStep";
		/// <summary>
		/// Snapshot of an outer workflow position, pushed by DoAddWorkFlow and restored by
		/// EndCurrentWorkFlow. Back re-pushes it when stepping back into a nested workflow.
		/// </summary>
		protected class QuestionareWorkFlowStateBag
		{
			public QuestionareWorkFlowStateBag() { }
			public QuestionareWorkFlowStateBag(QuestionareStepList inSteps, int inCurrentStepIndex, QuestionareWorkFlowRuleRunner inRunner)
			{
				Steps = inSteps;
				CurrentStepIndex = inCurrentStepIndex;
				Runner = inRunner;
			}
			public QuestionareStepList Steps { get; set; }
			public int CurrentStepIndex { get; set; }
			public QuestionareWorkFlowRuleRunner Runner { get; set; }
		}
		/// <summary>
		/// True only while EndCurrentWorkFlow runs. It stops the CurrentStep setter and
		/// DoAddWorkFlow from pushing stack entries, and it forces IsAtEndOfWorkFlow to false.
		/// </summary>
		private bool _isInEndWorkFlow = false;
		/// <summary>
		/// Set during Finish. It silences Changed, makes RaiseBeforeChange and
		/// RaiseBeforeValidation report no cancel without calling handlers, and switches answer
		/// commits to the RunOnFinish stage.
		/// </summary>
		private bool _isFinishing = false;
		/// <summary>
		/// Stays true from the start of Next until its rule runner returns, so a CurrentStep
		/// assignment made in that window is treated as already validated.
		/// </summary>
		private bool _isNexting = false;
		private bool _isFinished = false;
		public bool IsLastStep
		{
			get { return IsAtEndOfWorkFlow; }
		}

		/// <summary>
		/// The first loop searches the current list recursively, nested steps included. The second
		/// checks only the direct questions of activated steps, which can sit in other lists such
		/// as an outer workflow.
		/// </summary>
		public bool ContainsTemperatureProbeQuestions
		{
			get
			{
				foreach (QuestionareStep step in Steps.Values)
				{
					if (FindTemperatureProbeQuestionInStep(step) != null)
						return true;
				}
				foreach (QuestionareStep step in GetActivatedSteps())
				{
					foreach (QuestionareQuestion question in step.Questions.Values)
					{
						if (question is TemperatureProbeQuestionareQuestion)
							return true;
					}
				}
				return false;
			}
		}

		public bool ContainsOilQualityProbeQuestions
		{
			get
			{
				foreach (QuestionareStep step in Steps.Values)
				{
					if (FindOilQualityQuestionInStep(step) != null)
						return true;
				}
				foreach (QuestionareStep step in GetActivatedSteps())
				{
					foreach (QuestionareQuestion question in step.Questions.Values)
					{
						if (question is OilQualityQuestionareQuestion)
							return true;
					}
				}
				return false;
			}
		}

		public void SetDateStarted(DateTime dateStarted, DateTime dateStartedUtc)
		{
			_dateStarted = dateStarted;
			_dateStartedUtc = dateStartedUtc;
		}

		/// <summary>
		/// Depth-first search: it checks the step's own questions first, then recurses into nested
		/// steps in order, and returns the first match or null.
		/// </summary>
		private static TemperatureProbeQuestionareQuestion FindTemperatureProbeQuestionInStep(QuestionareStep step)
		{
			foreach (QuestionareQuestion question in step.Questions.Values)
			{
				if (question is TemperatureProbeQuestionareQuestion)
					return question as TemperatureProbeQuestionareQuestion;
			}
			foreach (QuestionareStep innerStep in step.Steps.Values)
			{
				TemperatureProbeQuestionareQuestion temperatureProbeQuestion = FindTemperatureProbeQuestionInStep(innerStep);
				if (temperatureProbeQuestion != null)
					return temperatureProbeQuestion;
			}
			return null;
		}

		private static OilQualityQuestionareQuestion FindOilQualityQuestionInStep(QuestionareStep step)
		{
			foreach (QuestionareQuestion question in step.Questions.Values)
			{
				if (question is OilQualityQuestionareQuestion)
					return question as OilQualityQuestionareQuestion;
			}
			foreach (QuestionareStep innerStep in step.Steps.Values)
			{
				OilQualityQuestionareQuestion oilQualityQuestion = FindOilQualityQuestionInStep(innerStep);
				if (oilQualityQuestion != null)
					return oilQualityQuestion;
			}
			return null;
		}

		/// <summary>
		/// Position is the zero-based place of the step in a depth-first pre-order walk of the
		/// whole questionnaire; Count is the number of steps visited in that walk.
		/// </summary>
		public class StepNofM
		{
			public int Position{ get; set; }
			public int Count{ get; set; }
			public Guid CurrentStepId{ get; set; }
		}

		/// <summary>
		/// Walks the root steps of the questionnaire, not the current list. For roots A (with
		/// children A1, A2) and B, with A2 current, the counts run A=1, A1=2, A2=3 (Position 2),
		/// then B=4 (Count 4). An id that is never found leaves Position at 0.
		/// </summary>
		public StepNofM TotalSteps(Guid currentStepId)
		{
			StepNofM result = new StepNofM();
			result.CurrentStepId = currentStepId;
			result = TotalSteps ( Questionare.Steps, result );

			return result; 
		}

		/// <summary>
		/// One result object is threaded through the recursion, so every nested call adds to the
		/// same Count.
		/// </summary>
		private StepNofM TotalSteps(QuestionareStepList s, StepNofM v )
		{
			foreach ( KeyValuePair<string, QuestionareStep> i in s )
			{
				v.Count++;
				var step = i.Value;

				if (step.Id == v.CurrentStepId)
					v.Position = v.Count - 1;

				v = TotalSteps(step.Steps, v);
			}
			return v;
		}
	

	
		public event QuestionareWorkFlowChangedHandler Changed;
		public event QuestionareWorkFlowChangedHandler BeforeChange;
		public event QuestionareWorkFlowFinshingHandler BeforeFinish;
		public event QuestionareWorkFlowChangedHandler BeforeValidation;
		public event QuestionareWorkFlowValidationHandler Validation;
		public event EventHandler Finished;
		public DateTime? GetDateFinishedUtcFromWorkflow()
		{
			return _dateFinishedUtc;
		}

		/// <summary>
		/// A position to return to on Back. IsBranching marks the step left when a nested workflow
		/// began, so Back also drops that workflow's bag. WorkFlowState holds a bag only for
		/// entries pushed by EndCurrentWorkFlow.
		/// </summary>
		protected class QuestionareWorkFlowStackStep
		{
			public QuestionareWorkFlowStackStep(QuestionareStepList inSteps, QuestionareStep inStep, QuestionareWorkFlowStateBag inWorkFlowStateBag, bool inIsBranching)
			{
				CurrentStep = inStep;
				Steps = inSteps;
				WorkFlowState = inWorkFlowStateBag;
				IsBranching = inIsBranching;
			}
			public bool IsBranching { get; set; }
			public QuestionareWorkFlowStateBag WorkFlowState { get; set; }
			public QuestionareStep CurrentStep { get; set; }
			public QuestionareStepList Steps { get; set; }
		}

		public class QuestionareWorkFlowStepHistoryItem
		{
			public Guid StepId { get; set; }
			public string StepName { get; set; }
			public DateTime Time { get; set; }
			public string Reason { get; set; }

			public QuestionareWorkFlowStepHistoryItem(IQuestionareStep step, string reason)
				: this(step.Id, step.Name, DateTime.UtcNow, reason)
			{ }
			public QuestionareWorkFlowStepHistoryItem(Guid stepId, string stepName, DateTime utctime, string reason)
			{
				StepId = stepId;
				StepName = stepName;
				// SpecifyKind only labels the value as UTC and does not convert it, so callers
				// must pass a time that is already UTC.
				Time = DateTime.SpecifyKind(utctime, DateTimeKind.Utc);
				Reason = reason;
			}

			public void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("LogItem");
				writer.WriteAttributeString("StepId", StepId.ToString());
				writer.WriteAttributeString("StepName", StepName);
				// The "u" format here matches the one ReadXml uses to parse LogItem times.
				writer.WriteAttributeString("Time", Time.ToString("u"));
				if (!string.IsNullOrEmpty(this.Reason))
					writer.WriteAttributeString("Reason", this.Reason);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Fallback used by ReadXml when the stored time zone name cannot be resolved.
		/// </summary>
		private static TimeZoneInfo s_defaultContextTimeZone = TimeZoneInfo.Utc;
		private bool _persistQuestionare = true;
		private TimeZoneInfo _contextTimeZone = s_defaultContextTimeZone;
		/// <summary>
		/// New workflows start at the latest level; ReadXml uses 1 when the CompatLevel attribute
		/// is absent.
		/// </summary>
		private int _compatibilityLevel = SerializationContext.LatestCompatibilityLevel;
		/// <summary>
		/// Creates empty stacks and log and stamps the start times. With no questionnaire set,
		/// CurrentStep is null until the Questionare setter or ReadXml supplies one.
		/// </summary>
		public QuestionareWorkFlow()
		{
			_dateStarted = DateTime.Now;
			_dateStartedUtc = DateTime.UtcNow;
			_stepStack = new Stack<QuestionareWorkFlowStackStep>();
			_workFlowStack = new Stack<QuestionareWorkFlowStateBag>();
			_stepLog = new List<QuestionareWorkFlowStepHistoryItem>();
		}

		public QuestionareWorkFlow(DateTime dateStarted, DateTime dateStartedUtc)
			: this()
		{
			// A local start more than 24 hours from the device clock in either direction is
			// replaced with the current local time. For example, a value 30 hours old is replaced.
			// The UTC value is kept as passed.
			if (Math.Abs((dateStarted - DateTime.Now).TotalHours) > 24d)
			{
				dateStarted = DateTime.Now;
				Log.Warn("Time on Device is out by more than 24 hours, incorrect client time or started offline?");
			}
			_dateStarted = dateStarted;
			_dateStartedUtc = dateStartedUtc;
		}

		public QuestionareWorkFlow(IQuestionare inQuestionare)
			: this()
		{
			_questionare = inQuestionare;
			_currentSteps = inQuestionare.Steps;

			// CheckForCurrentStep must run before logging, because with an empty list CurrentStep
			// is null and building the history item would dereference it.
			CheckForCurrentStep();
			AddToVariableManager();

			LogStepInHistory(CurrentStep);
		}

		public QuestionareWorkFlow(IQuestionare inQuestionare, int compatibilityLevel, DateTime dateStarted, DateTime dateStartedUtc)
			: this()
		{
			// Accepts levels from 1 through LatestCompatibilityLevel inclusive.
			if (compatibilityLevel < 1 || compatibilityLevel > SerializationContext.LatestCompatibilityLevel) // Add one as a new version is deployed
				throw new ArgumentException("Invalid compatibilityLevel, " + compatibilityLevel);

			if (Math.Abs((dateStarted - DateTime.Now).TotalHours) > 24d)
			{
				dateStarted = DateTime.Now;
				Log.Warn("Time on Device is out by more than 24 hours, incorrect client time or started offline?");
			}
			_dateStarted = dateStarted;
			_dateStartedUtc = dateStartedUtc;
			_questionare = inQuestionare;
			_compatibilityLevel = compatibilityLevel;
			_currentSteps = inQuestionare.Steps;
			CheckForCurrentStep();
			AddToVariableManager();

			LogStepInHistory(CurrentStep);
		}

		/// <summary>
		/// Registers this object as resolver for the CurrentStep key. The constructors, the
		/// Questionare setter and ReadXml each call it after setting a questionnaire.
		/// </summary>
		protected void AddToVariableManager()
		{
			((VariableManager)_questionare.VariableManager).AddResolver((IVariableResolver)this, CurrentStepVariableName);
		}

		protected void CheckForCurrentStep()
		{
			// Only an empty questionnaire is changed; it gets one information step so CurrentStep
			// has something to return.
			if (_questionare.Steps.Count != 0)
				return;

			// if i have no steps, then put a message step in there
			QuestionareStep msgStep = new QuestionareStep("Empty Checklist");
			InformationQuestionareQuestion msgQuestion = new InformationQuestionareQuestion("The checklist is not relevant for the selected store.");
			msgQuestion.Questionare = _questionare;
			msgStep.Questions.Add(msgQuestion);
			_questionare.Steps.Add(msgStep);
		}

		private void LogStepInHistory(QuestionareStep step, string reason = null)
		{
			var st = new QuestionareWorkFlowStepHistoryItem(step, reason);
			_stepLog.Add(st);
			// Also writes a JSON debug line carrying the running entry count.
			Log.Debug(JsonConvert.SerializeObject(new { event_name = "Workflow Step Log", StepId = st.StepId, StepName = st.StepName, loggedStepCount = _stepLog.Count }));
		}

		public void LogCurrentStep(string reason = null)
		{
			// HasCurrentStep only checks that a list is set.
			if (HasCurrentStep)
				LogStepInHistory(CurrentStep, reason);
		}

		public QuestionareStepList Steps
		{
			get { return _currentSteps; }
		}

		public IQuestionare Questionare
		{
			get
			{
				return _questionare;
			}
			// Points the current list at the new questionnaire's root steps. The index and both
			// stacks are left as they are.
			set
			{
				_questionare = value;
				_currentSteps = _questionare.Steps;
				CheckForCurrentStep();
				AddToVariableManager();
			}
		}

		public bool PersistQuestionare
		{
			get { return _persistQuestionare; }
			set {
				// Only true is accepted; assigning false throws.
				if (value == false)
					throw new ArgumentException("Work flows that do not persist their questionares are currently not supported");
				_persistQuestionare = value;
			}
		}

		public bool IsFinished
		{ 
			get { return _isFinished; } 
		}		protected bool SetCurrentStep(QuestionareStep inStep, bool inPreValidated)
		{
			// Wraps the target in a stack entry over the current list with no bag and no branching
			// flag, and treats the move as Forward.
			return SetCurrentStep(new QuestionareWorkFlowStackStep(Steps, inStep, null, false), WorkFlowChangedType.Forward, inPreValidated);
		}

		public int CompatibilityLevel
		{
			get { return _compatibilityLevel; }
		}



		/// <summary>
		/// A null step passes. With no Validation subscriber, the step passes only if no result
		/// failed. With a subscriber, the handler's Cancel decides: two failed results with Cancel
		/// left false still pass.
		/// </summary>
		protected bool Validate(QuestionareStep inStep)
		{
			if (inStep == null)
				return true;
			List<ValidationResult> results = inStep.Validate();
			List<ValidationResult> failedResults = results.Where(Result => !Result.IsValid).ToList();

			if (Validation != null)
			{
				List<ValidationResult> passedResults = results.Where(Result => Result.IsValid).ToList();
				QuestionareWorkFlowValidationArgs args = new QuestionareWorkFlowValidationArgs() { FailureResults = failedResults, PassedResults = passedResults };
				Validation(this, args);
				return !args.Cancel;
			}
			return failedResults.Count == 0;
		}

		/// <summary>
		/// On failure it pops the stack entry that the CurrentStep setter or DoAddWorkFlow pushed
		/// just before, so a rejected move leaves no trace on the stack.
		/// </summary>
		protected bool ValidateAndManageStack(QuestionareStep inStep)
		{
			bool result = Validate(inStep);
			if (!result)
			{
				Log.Debug("Validation of step failed, removing from stack");
				if (_stepStack.Count > 0)
				{
					_stepStack.Pop();
				}
			}
			return result;
		}

		/// <summary>
		/// currentStep is the entry on top of the stack, which is the step being left. Forward
		/// moves validate it unless pre-validated, then commit its answers. Both branches then
		/// update the list and index, raise Changed with the old step and log the new step.
		/// </summary>
		protected bool SetCurrentStep(QuestionareWorkFlowStackStep inWorkFlowStackStep, WorkFlowChangedType inChangeType, bool inPreValidated)
		{
			QuestionareStep currentStep = null;
			if (_stepStack.Count > 0)
			{
				currentStep = _stepStack.Peek().CurrentStep;
			}
			// A null entry resets to the first root step. In that case the check runs on root step
			// 0 rather than on the step being left.
			if (inWorkFlowStackStep == null)
			{
				if (inChangeType == WorkFlowChangedType.Forward && !inPreValidated)
				{
					if (!ValidateAndManageStack(_questionare.Steps[0]))
					{
						Log.Info("Validation failed for step 0 of questionare");
						return false;
					}
				}
				Log.Debug("Setting current step to be first step");
				_currentStepIndex = 0;
				_currentSteps = _questionare.Steps;
			}
			else
			{
				if (inChangeType == WorkFlowChangedType.Forward)
				{
					if (!inPreValidated)
					{
						if (!ValidateAndManageStack(currentStep))
						{
							Log.Info(string.Format("Validation failed for step {0} of questionare", inWorkFlowStackStep.CurrentStep.Index));
							return false;
						}
					}
					// Answers are committed at the RunOnFinish stage while finishing and at the
					// Run stage otherwise.
					currentStep.SetAnswers(_isFinishing ? WorkFlowRuleStage.RunOnFinish : WorkFlowRuleStage.Run);
				}
				Log.Debug(string.Format("Setting current step to be step index {0} '{1}'", inWorkFlowStackStep.CurrentStep.Index, inWorkFlowStackStep.CurrentStep.Name));
				_currentStepIndex = inWorkFlowStackStep.CurrentStep.Index;
				_currentSteps = inWorkFlowStackStep.Steps;
			}
			RaiseChanged(currentStep, inChangeType);
			LogStepInHistory(CurrentStep);
			return true;
		}

		protected void RaiseChanged(QuestionareStep inPreviousStep, WorkFlowChangedType inChangeType)
		{
			if (_isFinishing)
				return;
			if (Changed != null)
				Changed(this, new QuestionareWorkFlowChangedArgs(inPreviousStep, CurrentStep, inChangeType));
		}

		/// <summary>
		/// Returns true when a handler cancels. While finishing, no handler is called and the
		/// result is false.
		/// </summary>
		protected bool RaiseBeforeChange(WorkFlowChangedType inChangeType)
		{
			if (_isFinishing)
				return false;

			if (BeforeChange != null)
			{
				var e = new QuestionareWorkFlowChangedArgs(null, CurrentStep, inChangeType);
				BeforeChange(this, e);
				return e.Cancel;
			}
			return false;
		}

		protected bool RaiseBeforeValidation(WorkFlowChangedType inChangeType)
		{
			if (_isFinishing)
				return false;

			if (BeforeValidation != null)
			{
				var e = new QuestionareWorkFlowChangedArgs(null, CurrentStep, inChangeType);
				BeforeValidation(this, e);
				return e.Cancel;
			}
			return false;
		}

		/// <summary>
		/// Unlike the change events, this one is raised whether or not finishing is under way.
		/// </summary>
		protected bool RaiseBeforeFinish()
		{
			if (BeforeFinish != null)
			{
				QuestionareWorkFlowFinishingArgs args = new QuestionareWorkFlowFinishingArgs() { WorkFlow = this };
				BeforeFinish(this, args);
				return args.Cancel;
			}
			return false;
		}

		protected void RaiseFinish()
		{
			if (Finished != null)
			{
				Finished(this, new EventArgs());
			}
		}

		/// <summary>
		/// True only outside EndCurrentWorkFlow, with the index on the last item of the current
		/// list and no outer workflow waiting. For a three-step list at index 2, an empty workflow
		/// stack gives true; one waiting bag gives false, because the outer list still has to
		/// resume.
		/// </summary>
		internal bool IsAtEndOfWorkFlow
		{
			get
			{
				if (_isInEndWorkFlow)
					return false;

				if (_currentStepIndex < Steps.Count - 1)
					return false;

				if (_workFlowStack.Count != 0)
					return false;

				return true;
			}
		}

		public QuestionareResultList Results
		{
			get { return _questionare.Results; }
		}

		/// <summary>
		/// The runner for the most recent Next, or the one restored by EndCurrentWorkFlow.
		/// DoAddWorkFlow saves it in the bag so the outer step's rules can run again when the
		/// nested workflow ends.
		/// </summary>
		private QuestionareWorkFlowRuleRunner _currentRunner;

		/// <summary>
		/// The top entry is the most recently left position; enumerating the stack yields entries
		/// from newest to oldest.
		/// </summary>
		private Stack<QuestionareWorkFlowStackStep> _stepStack;
		private Stack<QuestionareWorkFlowStateBag> _workFlowStack;
		private List<QuestionareWorkFlowStepHistoryItem> _stepLog;

		/// <summary>
		/// Cached report. CalculateReport returns it on every later call, and ReadXml restores it
		/// from the Scoring element.
		/// </summary>
		private IReportedResult _scoreResult;

		private DateTime? _dateStarted;
		private DateTime? _dateFinished;
		private DateTime? _dateStartedUtc;
		private DateTime? _dateFinishedUtc;

		public bool HasCurrentStep
		{
			get { return _currentSteps != null; }
		}
		public QuestionareStep CurrentStep
		{
			get
			{
				// An empty or missing list yields null rather than indexing.
				if (_currentSteps != null && _currentSteps.Count() > 0)
					return _currentSteps[_currentStepIndex];
				else
					return null;
			}
			// Pushes the current position unless EndCurrentWorkFlow is running, then moves.
			// _isNexting is passed as the pre-validated flag.
			set
			{
				if (!_isInEndWorkFlow)
					_stepStack.Push(new QuestionareWorkFlowStackStep(Steps, CurrentStep, null, false));
				SetCurrentStep(value, _isNexting);
			}
		}

		public TimeZoneInfo ContextTimeZone
		{
			get { return _contextTimeZone; }
			set { _contextTimeZone = value; }
		}

		protected static readonly SimpleLog Log = new SimpleLog();
		private int _currentStepIndex;

		private IQuestionare _questionare;

		private QuestionareStepList _currentSteps;

		/// <summary>
		/// Order: BeforeValidation, then Validate, then BeforeChange; a cancel or failure at any
		/// point clears _isNexting and stops. Then the current step's controllers run at the Run
		/// stage.
		/// </summary>
		public void Next()
		{
			_isNexting = true;

			if (RaiseBeforeValidation(WorkFlowChangedType.Forward))
			{
				_isNexting = false;
				return;
			}

			if (!Validate(CurrentStep))
			{
				_isNexting = false;
				return;
			}

			if (RaiseBeforeChange(WorkFlowChangedType.Forward))
			{
				_isNexting = false;
				return;
			}

			Log.Debug("Moving to next step");

			if (CurrentStep != null)
			{
				// Stored in _currentRunner so that DoAddWorkFlow can save it in a bag.
				_currentRunner = new QuestionareWorkFlowRuleRunner(CurrentStep.WorkFlowControllers);
				QuestionareWorkFlowRuleResult result = _currentRunner.Run(this, WorkFlowRuleStage.Run);
				_isNexting = false;

				if (!_isFinished)
				{
					// Finishes automatically only when the runner ended the workflow thread, the
					// position is at the end, and the step on top of the stack is found inside the
					// current step by SearchForStep.
					if (result.Passed && result.Data is QuestionareWorkFlowActionResult && (result.Data as QuestionareWorkFlowActionResult).ActionTaken == QuestionareWorkFlowActionTaken.WorkFlowThreadEnded)
					{
						if (IsAtEndOfWorkFlow)
						{
							if (_stepStack.Count > 0 && CurrentStep.SearchForStep(_stepStack.Peek().CurrentStep.Id) != null)
							{
								Finish();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when the stack is empty or BeforeChange cancels. It clears proposed and
		/// committed answers on the step being left, pops the previous position and moves there
		/// without validation. On the destination it clears only committed answers, so proposed
		/// answers survive.
		/// </summary>
		public void Back()
		{
			if (_stepStack.Count == 0)
				return;

			if (RaiseBeforeChange(WorkFlowChangedType.Back))
				return;

			Log.Debug("Clearing out any committed answers");
			CurrentStep.Clear(QuestionareQuestionAnswerType.ProposedAnswer | QuestionareQuestionAnswerType.Answer);

			QuestionareWorkFlowStackStep workFlowStackStep = _stepStack.Pop();
			// A branching entry marks where a nested workflow was entered, so stepping back past
			// it also discards that workflow's bag.
			if (workFlowStackStep.IsBranching && _workFlowStack.Count > 0)
			{
				Log.Debug("Moving back out of a step that was first in the workflow, managing workflow stack");
				_workFlowStack.Pop();
			}
			// An entry pushed by EndCurrentWorkFlow carries the bag it popped; re-pushing it puts
			// the workflow back inside the nested list.
			if (workFlowStackStep.WorkFlowState != null)
			{
				Log.Debug("Moving back into a step on another work flow, getting work flow state");
				_workFlowStack.Push(workFlowStackStep.WorkFlowState);
			}
			Log.Debug("Stepping back through the stack");
			SetCurrentStep(workFlowStackStep, WorkFlowChangedType.Back, false);
			Log.Debug("Clearing out any committed answers on step we moved back to");
			CurrentStep.Clear(QuestionareQuestionAnswerType.Answer);
		}

		public void Finish()
		{
			Log.Debug("Finalising work flow");

			// Only a warning: the finishing sequence still runs again.
			if (_isFinished)
			{
				Log.Warn("Already Finished work flow");
			}

			if (RaiseBeforeChange(WorkFlowChangedType.Finishing))
			{
				return;
			}
			//This step will never be committed to stacks if we are at the end of a
			//work flow as such, we need to commit this step answer set
			CurrentStep.SetAnswers(_isFinishing ? WorkFlowRuleStage.RunOnFinish : WorkFlowRuleStage.Run);

			// Set after the commit above, so that commit normally uses the Run stage; everything
			// after it sees finishing behaviour.
			_isFinishing = true;

			// On a failed validation the flag is cleared so the workflow can keep navigating.
			if (!Validate(CurrentStep))
			{
				_isFinishing = false;
				return;
			}

			// The finish times are recorded before BeforeFinish and stay set even if a handler
			// cancels.
			_dateFinished = DateTime.Now;
			_dateFinishedUtc = DateTime.UtcNow;
			if (RaiseBeforeFinish())
			{
				_isFinishing = false;
				return;
			}

			// allSteps holds the current position followed by the stack from newest to oldest, and
			// the loop walks it backwards. With stack C, B, A (top first) and current D, rules run
			// for A, B, C, then D, at the PostRun stage, once per step id. The real stack is
			// swapped for an empty one during the replay and restored afterwards, and the position
			// ends on the current step because it comes last.
			List<QuestionareWorkFlowStackStep> allSteps = BuildActivatedStepList();
			Stack<QuestionareWorkFlowStackStep> actualStack = _stepStack;
			_stepStack = new Stack<QuestionareWorkFlowStackStep>();
			List<Guid> processedGuids = new List<Guid>();
			for (int i = allSteps.Count - 1; i >= 0; --i)
			{
				QuestionareWorkFlowStackStep step = allSteps[i];
				_currentStepIndex = step.CurrentStep.Index;
				_currentSteps = step.Steps;
				//We have no idea what steps are repeated work flows in these steps
				//Plus we need to know if we run the work flow thread ended which
				//would be bad..
				if (!processedGuids.Contains(CurrentStep.Id))
				{
					_currentRunner = new QuestionareWorkFlowRuleRunner(CurrentStep.WorkFlowControllers);
					_currentRunner.Run(this, WorkFlowRuleStage.PostRun);
					processedGuids.Add(CurrentStep.Id);
				}
			}
			_stepStack = actualStack;
			_isFinished = true;
			RaiseFinish();
			_isFinishing = false;
		}

		/// <summary>
		/// Sets ParentStepId recursively: root steps get null and each nested step gets its
		/// parent's id.
		/// </summary>
		private void UpdateStepParents(IList<QuestionareStep> steps, Guid? currentStepId)
		{
			foreach (QuestionareStep step in steps)
			{
				step.ParentStepId = currentStepId;
				if (step.Steps.Any() == true)
					UpdateStepParents(step.Steps.Values.ToList(), step.Id);
			}
		}

		/// <summary>
		/// Returns the cached report if there is one. Otherwise it refreshes parent ids, returns
		/// null when scoring is disabled for this element and its parent chain, and sums the
		/// activated steps. The caller's list briefly includes this object and has it removed
		/// before returning.
		/// </summary>
		public IReportedResult CalculateReport(List<IReportedElement> inParentScoreElements)
		{
			if (_scoreResult != null)
				return _scoreResult;

			UpdateStepParents(this.Questionare.Steps.Values.ToList(), null);
			if (ReportedElementHelper.GetScoringEnabled(ScoringEnabled, inParentScoreElements) == false)
				return null;

			List<IReportedElement> newParentScoreElements = (inParentScoreElements == null ? new List<IReportedElement>() : inParentScoreElements);
			newParentScoreElements.Add(this);


			List<QuestionareStep> activeSteps = GetActivatedSteps();

			ReportedResult result = new ReportedResult()
			{
				Type = ResultType.Questionare,
				Name = _questionare.Name,
				Description = _questionare.Description,
				DateStarted = _dateStarted,
				DateFinished = _dateFinished,
				DateStartedUtc = _dateStartedUtc,
				DateFinishedUtc = _dateFinishedUtc,
				SourceElementId = Guid.Empty
			};
			result.TotalScore = ReportedElementHelper.GetScoreStartsAt(ScoreStartsAt, inParentScoreElements);
			decimal possibleScore = 0;
			foreach (QuestionareStep step in activeSteps)
			{
				IReportedResult stepReport = step.CalculateReport(newParentScoreElements);
				if (stepReport != null)
				{
					possibleScore += stepReport.TotalPossibleScore;
					result.TotalNumberOfQuestions += stepReport.TotalNumberOfQuestions;
					result.TotalNumberOfQuestionsAnswered += stepReport.TotalNumberOfQuestionsAnswered;
					result.NumberOfQuestionsFailed += stepReport.NumberOfQuestionsFailed;
					result.NumberOfQuestionsPassed += stepReport.NumberOfQuestionsPassed;
					// A positive ScoreStartsAt works as a deduction: positive step scores are
					// subtracted. If ScoreStartsAt is 100 and the total starts at 100, step scores
					// 5 and 0 give 95.
					if ((ScoreStartsAt != null && ScoreStartsAt > 0) && stepReport.TotalScore > 0)
						result.TotalScore -= stepReport.TotalScore;
					else
						result.TotalScore += stepReport.TotalScore;

					result.Reports.Add(stepReport);
				}
			}
			// Any non-zero ScoreStartsAt becomes the possible score; zero or null falls back to
			// the sum of the steps' possible scores.
			if (ScoreStartsAt != null && ScoreStartsAt != 0)
				result.TotalPossibleScore = ScoreStartsAt.Value;
			else
				result.TotalPossibleScore = possibleScore;

			_scoreResult = result;

			newParentScoreElements.Remove(this);
			return _scoreResult;
		}

		/// <summary>
		/// Returns distinct steps by id, in order of first visit from oldest to newest. A step
		/// visited several times, such as a repeated nested workflow, appears only once.
		/// </summary>
		public List<QuestionareStep> GetActivatedSteps()
		{
			List<QuestionareWorkFlowStackStep> allSteps = BuildActivatedStepList();
			Dictionary<Guid, QuestionareStep> processedIds = new Dictionary<Guid, QuestionareStep>();
			List<QuestionareStep> processedSteps = new List<QuestionareStep>();
			for (int i = allSteps.Count - 1; i >= 0; --i)
			{
				if (!processedIds.ContainsKey(allSteps[i].CurrentStep.Id))
				{
					processedIds.Add(allSteps[i].CurrentStep.Id, allSteps[i].CurrentStep);
					processedSteps.Add(allSteps[i].CurrentStep);
				}
			}
			return processedSteps;
		}

		/// <summary>
		/// Element 0 is the current position, followed by the stack entries from newest to oldest.
		/// </summary>
		protected List<QuestionareWorkFlowStackStep> BuildActivatedStepList()
		{
			List<QuestionareWorkFlowStackStep> allSteps = new List<QuestionareWorkFlowStackStep>();
			allSteps.Add(new QuestionareWorkFlowStackStep(_currentSteps, this.CurrentStep, null, false));
			foreach (QuestionareWorkFlowStackStep step in _stepStack)
			{
				allSteps.Add(step);
			}
			return allSteps;
		}

		/// <summary>
		/// Pushes a branching entry for the step being left, then saves the outer list, index and
		/// runner in a bag and switches to the nested list. The index is set later by
		/// SetCurrentStep.
		/// </summary>
		protected void DoAddWorkFlow(QuestionareStepList inSteps)
		{
			if (!_isInEndWorkFlow)
				_stepStack.Push(new QuestionareWorkFlowStackStep(Steps, CurrentStep, null, true));
			_workFlowStack.Push(new QuestionareWorkFlowStateBag(_currentSteps, _currentStepIndex, _currentRunner));
			_currentSteps = inSteps;
		}

		/// <summary>
		/// Validates here and then passes pre-validated, so the move does not validate a second
		/// time. The wrapped entry uses Steps, which by then is the nested list.
		/// </summary>
		public bool AddWorkFlow(QuestionareStepList inSteps, QuestionareStep inStep)
		{
			if (!Validate(CurrentStep))
				return false;
			DoAddWorkFlow(inSteps);
			return SetCurrentStep(inStep, true);
		}

		/// <summary>
		/// Does nothing without an outer workflow. It commits the nested step's answers and pushes
		/// that step with the popped bag so Back can re-enter it. It then restores the outer list,
		/// index and runner, logs the step and runs the outer runner again at the Run stage, with
		/// stack pushes suppressed throughout.
		/// </summary>
		public void EndCurrentWorkFlow()
		{
			if (_workFlowStack.Count == 0)
				return;
			_isInEndWorkFlow = true;
			QuestionareWorkFlowStateBag inOldBag = _workFlowStack.Pop();
			CurrentStep.SetAnswers(_isFinishing ? WorkFlowRuleStage.RunOnFinish : WorkFlowRuleStage.Run);
			_stepStack.Push(new QuestionareWorkFlowStackStep(Steps, this.CurrentStep, inOldBag, false));
			_currentSteps = inOldBag.Steps;
			_currentStepIndex = inOldBag.CurrentStepIndex;
			_currentRunner = inOldBag.Runner;
			LogStepInHistory(CurrentStep, "EndCurrentWorkFlow");
			_currentRunner.Run(this, WorkFlowRuleStage.Run);
			_isInEndWorkFlow = false;
		}

		//Can save, restore
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Reads attributes while positioned on the element, then steps into the children. These
		/// must come in WriteXml's order: Questionare, Stack, WorkFlowStack, an optional Scoring,
		/// then StepLog.
		/// </summary>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			string persistQ = reader.GetAttribute("PersistQuestionare");
			if (!string.IsNullOrEmpty(persistQ))
				_persistQuestionare = bool.Parse(persistQ);

			string timezoneid = reader.GetAttribute("ContextTimeZone");
			if (!string.IsNullOrEmpty(timezoneid))
			{
				// A lookup that throws or returns null falls back to UTC.
				try
				{
					_contextTimeZone = ServiceLocator.Current.GetInstance<ITimeZoneManager>().GetTimeZone(timezoneid);
					if (_contextTimeZone == null)
						_contextTimeZone = s_defaultContextTimeZone;
				}
				catch
				{
					_contextTimeZone = s_defaultContextTimeZone;
				}
			}

			Guid currentStepId = Guid.Empty;
			string CurrentStepId = reader.GetAttribute(CurrentStepVariableName);
			if (!string.IsNullOrEmpty(CurrentStepId))
				currentStepId = new Guid(CurrentStepId);

			// Local times use the fixed "dd/MM/yyyy HH:mm:ss" invariant format and UTC times use
			// "u", matching WriteXml; any other format makes ParseExact throw.
			string dateStarted = reader.GetAttribute("DateStarted");
			if (!string.IsNullOrEmpty(dateStarted))
				_dateStarted = DateTime.ParseExact(dateStarted, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

			string dateFinished = reader.GetAttribute("DateFinished");
			if (!string.IsNullOrEmpty(dateFinished))
				_dateFinished = DateTime.ParseExact(dateFinished, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

			string dateStartedUtc = reader.GetAttribute("DateStartedUtc");
			if (!string.IsNullOrEmpty(dateStartedUtc))
				_dateStartedUtc = DateTime.ParseExact(dateStartedUtc, "u", CultureInfo.InvariantCulture);

			string dateFinishedUtc = reader.GetAttribute("DateFinishedUtc");
			if (!string.IsNullOrEmpty(dateFinishedUtc))
				_dateFinishedUtc = DateTime.ParseExact(dateFinishedUtc, "u", CultureInfo.InvariantCulture);

			string isFinished = reader.GetAttribute("IsFinished");
			if (!string.IsNullOrEmpty(isFinished))
				_isFinished = bool.Parse(isFinished);

			string compatStr = reader.GetAttribute("CompatLevel");
			if (!string.IsNullOrEmpty(compatStr))
				_compatibilityLevel = Int32.Parse(compatStr);
			else
				_compatibilityLevel = 1;

			reader.Read();

			if (_persistQuestionare)
			{
				// A fresh Live-mode questionnaire is built. Its RunLoadingRules event runs the
				// loading controllers at the PreRun stage against this workflow.
				_questionare = new Questionare(QuestionareMode.Live);
				((Questionare)_questionare).RunLoadingRules += delegate(object sender, System.EventArgs inE)
				{
					QuestionareWorkFlowRuleRunner loadingRunner = new QuestionareWorkFlowRuleRunner(_questionare.LoadingControllers);
					loadingRunner.Run(this, WorkFlowRuleStage.PreRun);
				};

				// Restores the position: the step with the saved id, or root step 0 when the id is
				// absent or not found, inside whichever list contains it.
				if (reader.NodeType != System.Xml.XmlNodeType.None)
				{
					_questionare.ReadXml(reader);
					CheckForCurrentStep();

					QuestionareStep foundStep = null;
					if (currentStepId != System.Guid.Empty)
					{
						foundStep = _questionare.Steps.FindStepById(currentStepId);
					}
					if (foundStep == null)
					{
						foundStep = _questionare.Steps[0];
					}
					QuestionareStepList foundList = _questionare.Steps.FindContainingList(foundStep);

					_currentStepIndex = foundStep.Index;
					_currentSteps = foundList;
				}
			}

			DepersistStack(reader);
			reader.Read();

			// Bags arrive top first, as WriteXml enumerated the stack, so pushing them from last
			// to first rebuilds the original order.
			List<QuestionareWorkFlowStateBag> workFlowStates = new List<QuestionareWorkFlowStateBag>();
			while (reader.Name == "Bag")
			{
				QuestionareWorkFlowStateBag stateBag = ReadWorkFlowStateBagFromXml(reader);
				if (stateBag != null)
					workFlowStates.Add(stateBag);

				if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
					reader.ReadEndElement(); // Move on
			}
			_workFlowStack.Clear();
			for (int i = workFlowStates.Count - 1; i >= 0; --i)
			{
				_workFlowStack.Push(workFlowStates[i]);
			}

			// Scoring is present only if a report was cached when the workflow was saved.
			if (reader.Name == "Scoring")
			{
				_scoreResult = new ReportedResult();
				_scoreResult.ReadXml(reader);
				reader.Read(); // Move past the end of Scoring onto StepLog
			}

			// Each LogItem becomes a history entry. A missing Reason attribute gives a null
			// reason.
			if (reader.Name == "StepLog" && reader.ReadToDescendant("LogItem") == true)
			{
				do
				{
					Guid stepId = new Guid(reader.GetAttribute("StepId"));
					string stepName = reader.GetAttribute("StepName");
					string stepDate = reader.GetAttribute("Time");
					string stepReason = reader.GetAttribute("Reason");
					DateTime stepDateTime = DateTime.SpecifyKind(DateTime.ParseExact(stepDate, "u", CultureInfo.InvariantCulture), DateTimeKind.Utc);

					_stepLog.Add(new QuestionareWorkFlowStepHistoryItem(stepId, stepName, stepDateTime, stepReason));
				} while (reader.ReadToNextSibling("LogItem") == true);
			}

			// Registration is repeated because ReadXml replaced the questionnaire.
			AddToVariableManager();
		}

		public IReadOnlyList<QuestionareWorkFlowStepHistoryItem> StepLog
		{
			get { return _stepLog; }
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			ITimeZoneManager mgr = ServiceLocator.Current.GetInstance<ITimeZoneManager>();

			writer.WriteAttributeString("PersistQuestionare", _persistQuestionare.ToString());
			// Time zones are written as tz names, so a Windows id is converted first.
			if (mgr.IsValidTzTimeZoneName(_contextTimeZone.Id))
				writer.WriteAttributeString("ContextTimeZone", _contextTimeZone.Id);
			else
				writer.WriteAttributeString("ContextTimeZone", mgr.ConvertWindowsTimeZoneIdToTzName(_contextTimeZone.Id));

			// The current step id is written only when a list is set; ReadXml falls back to the
			// first root step without it.
			if (HasCurrentStep)
				writer.WriteAttributeString(CurrentStepVariableName, CurrentStep.Id.ToString());
			writer.WriteAttributeString("IsFinished", _isFinished.ToString());

			if (_dateStarted != null)
				writer.WriteAttributeString("DateStarted", _dateStarted.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
			if (_dateFinished != null)
				writer.WriteAttributeString("DateFinished", _dateFinished.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
			if (_dateStartedUtc != null)
				writer.WriteAttributeString("DateStartedUtc", _dateStartedUtc.Value.ToString("u"));
			if (_dateFinishedUtc != null)
				writer.WriteAttributeString("DateFinishedUtc", _dateFinishedUtc.Value.ToString("u"));
			writer.WriteAttributeString("CompatLevel", _compatibilityLevel.ToString());
			if (_persistQuestionare)
			{
				writer.WriteStartElement("Questionare");
				_questionare.WriteXml(writer);
				writer.WriteEndElement();
			}
			PersistStack(writer);
			writer.WriteStartElement("WorkFlowStack");

			foreach (QuestionareWorkFlowStateBag bag in _workFlowStack)
			{
				WriteWorkFlowStateBagToXml(bag, writer);
			}
			writer.WriteEndElement();

			if (_scoreResult != null)
			{
				writer.WriteStartElement("Scoring");
				_scoreResult.WriteXml(writer);
				writer.WriteEndElement();
			}

			writer.WriteStartElement("StepLog");
			foreach (var step in _stepLog)
			{
				step.WriteXml(writer);
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// Stores the id of the step at the saved index plus the runner's own XML. A null bag
		/// writes nothing.
		/// </summary>
		protected void WriteWorkFlowStateBagToXml(QuestionareWorkFlowStateBag inBag, System.Xml.XmlWriter writer)
		{
			if (inBag == null)
				return;

			writer.WriteStartElement("Bag");
			writer.WriteAttributeString(CurrentStepVariableName, inBag.Steps[inBag.CurrentStepIndex].Id.ToString());
			writer.WriteStartElement("Runner");
			inBag.Runner.WriteXml(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		/// <summary>
		/// The step is looked up by id across the whole questionnaire, and its containing list
		/// becomes the bag's list. The runner is rebuilt from that step's controllers before its
		/// state is read.
		/// </summary>
		protected QuestionareWorkFlowStateBag ReadWorkFlowStateBagFromXml(System.Xml.XmlReader reader)
		{
			if (reader.Name != "Bag")
				return null;

			Guid currentStepId = new Guid(reader.GetAttribute(CurrentStepVariableName));
			QuestionareStep currentStep = _questionare.Steps.FindStepById(currentStepId);
			QuestionareStepList currentStepList = _questionare.Steps.FindContainingList(currentStep);
			reader.Read();

			QuestionareWorkFlowRuleRunner runner = new QuestionareWorkFlowRuleRunner(currentStep.WorkFlowControllers);
			runner.ReadXml(reader);
			reader.Read(); // Move onto end element

			QuestionareWorkFlowStateBag state = new QuestionareWorkFlowStateBag(currentStepList, currentStep.Index, runner);
			if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
				reader.ReadEndElement(); // Move on
			return state;
		}

		/// <summary>
		/// Writes entries from newest to oldest; an entry that carries a bag nests a Bag element
		/// inside its Item.
		/// </summary>
		protected void PersistStack(XmlWriter writer)
		{
			writer.WriteStartElement("Stack");
			foreach (QuestionareWorkFlowStackStep step in _stepStack)
			{
				writer.WriteStartElement("Item");
				writer.WriteAttributeString("Step", step.CurrentStep.Id.ToString());
				writer.WriteAttributeString("IsBranching", step.IsBranching.ToString());
				WriteWorkFlowStateBagToXml(step.WorkFlowState, writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Entries whose step id is not in the questionnaire are dropped. Pushing the rest in
		/// reverse rebuilds the original top, and the final Read moves past the Stack element.
		/// </summary>
		protected void DepersistStack(XmlReader reader)
		{
			List<QuestionareWorkFlowStackStep> steps = new List<QuestionareWorkFlowStackStep>();
			if (reader.Name == "Stack" && reader.ReadToDescendant("Item"))
			{
				do
				{
					Guid stepId = new Guid(reader.GetAttribute("Step"));
					bool isBranching = bool.Parse(reader.GetAttribute("IsBranching"));

					QuestionareWorkFlowStateBag bag = null;
					if (reader.ReadToDescendant("Bag"))
						bag = ReadWorkFlowStateBagFromXml(reader);

					QuestionareStep step = _questionare.Steps.FindStepById(stepId);
					if (step != null)
					{
						var item = new QuestionareWorkFlowStackStep(_questionare.Steps.FindContainingList(step), step, bag, isBranching);
						steps.Add(item);
					}
				} while (reader.ReadToNextSibling("Item"));
			}
			_stepStack.Clear();
			for (int i = steps.Count - 1; i >= 0; --i)
			{
				_stepStack.Push(steps[i]);
			}

			reader.Read();
		}

		/// <summary>
		/// Because it uses activated steps, each visited step is counted once however often it was
		/// visited.
		/// </summary>
		public int GetQuestionCount()
		{
			List<QuestionareStep> activeSteps = GetActivatedSteps();

			int count = 0;
			foreach (QuestionareStep step in activeSteps)
			{
				count += step.GetQuestionCount(false);
			}
			return count;
		}

		/// <summary>
		/// These proxies cast to the concrete Questionare type.
		/// </summary>
		public bool? ScoringEnabled
		{
			get { return ((Questionare)_questionare).ScoringEnabled; }
			set { ((Questionare)_questionare).ScoringEnabled = value; }
		}

		public decimal? ScoreStartsAt
		{
			get { return ((Questionare)_questionare).ScoreStartsAt; }
			set { ((Questionare)_questionare).ScoreStartsAt = value; }
		}
		public decimal? DefaultQuestionScore
		{
			get { return ((Questionare)_questionare).DefaultQuestionScore; }
			set { ((Questionare)_questionare).DefaultQuestionScore = value; }
		}
		/// <summary>
		/// Guid.Empty means no report has been calculated or restored.
		/// </summary>
		public Guid ScoreResultId
		{
			get
			{
				if (_scoreResult != null)
				{
					return _scoreResult.Id;
				}
				return Guid.Empty;
			}
		}

		/// <summary>
		/// Returns null when there is no step or the name lacks CurrentStep. Otherwise it skips the
		/// name plus one separator character and passes the rest to the current step: for
		/// "CurrentStep.Score", the index is 0 and 0 + 11 + 1 = 12, leaving "Score".
		/// </summary>
		public IVariable ResolveVariableName(string inVariableName)
		{
			if (CurrentStep == null)
				return null;

			if (inVariableName.IndexOf(CurrentStepVariableName) == -1)
				return null;

			string TheRest = inVariableName.Substring((inVariableName.IndexOf(CurrentStepVariableName) + CurrentStepVariableName.Length) + 1);
			return ((IVariableResolver)CurrentStep).ResolveVariableName(TheRest);
		}
	}
}
