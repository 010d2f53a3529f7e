/*
 * An ordered, keyed collection of steps that also acts as its own item factory when loading XML.
 * It keeps the owning questionnaire, set through Initialise or from the serialization context in
 * ReadXml, and initialises every step it adds or inserts with that questionnaire. After removals
 * and inserts it re-signals each step's index, and during loading it follows per-item instructions
 * that skip a step or keep only its children. Recursive finders walk the step tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;

using Cosmos.Questionare.Interfaces;


namespace Cosmos.Questionare
{
	[Serializable()]
    public class QuestionareStepList : IndexedDictionary<QuestionareStep>, IIndexedDictionaryItemFactory<QuestionareStep>
	{
        IQuestionare _questionare;

        public QuestionareStepList()
            : base()
        {
            Factory = this;
        }

        public override void Add(string key, QuestionareStep value)
        {
            // Index is assigned before Initialise and base Add, so the step is linked to the
            // questionnaire by the time it enters the list.
            value.Index = Count;
            value.Initialise(_questionare);
            base.Add(key, value);
        }

        public override bool Remove(string key)
        {
            bool ret = base.Remove(key);
            ReIndexSteps();
            return ret;
        }

        public override void RemoveAt(int inIndex)
        {
            base.RemoveAt(inIndex);
            ReIndexSteps();
        }

        public override void Insert(int inIndex, QuestionareStep inValue)
        {
            base.Insert(inIndex, inValue);
            inValue.Initialise(_questionare);
            ReIndexSteps();
        }

        /// <summary>
        /// Assigns 0, 1, 2 and so on in list order. Because QuestionareStep's Index setter only
        /// raises a notification, this tells each step that its position may have changed.
        /// </summary>
        protected void ReIndexSteps()
        {
            int index = 0;
            foreach (QuestionareStep step in Values)
            {
                step.Index = index;
                ++index;
            }
        }

        /// <summary>
        /// Lazy loading is governed by the static SerializationContext.LazyLoadSteps switch.
        /// </summary>
        protected override bool UseLazyLoading
        {
            get
            {
                return SerializationContext.LazyLoadSteps;
            }
        }

        /// <summary>
        /// Specialised method for adding items which takes into account the seralisation context
        /// </summary>
        protected override void AddWhileLoading(QuestionareStep inItem, SerializationContext inContext)
        {

            if (inContext == null)
            {
                Add(inItem);
                return;
            }
            // DoNotLoad drops the step and its subtree. LoadChildrenOnly discards the step but
            // lifts its child steps into this list, applying each child's own instruction
            // recursively. Any other instruction adds the step.
            QuestionareItemLoadingInstruction instruction = inContext.Questionare.LoadingInstructionForItem(inItem.Id);
            if (instruction == QuestionareItemLoadingInstruction.DoNotLoad)
            {
                return;
            }
            if (instruction == QuestionareItemLoadingInstruction.LoadChildrenOnly)
            {
                foreach (QuestionareStep childStep in inItem.Steps.Values)
                {
                    AddWhileLoading(childStep, inContext);
                }
            }
            else
            {
                Add(inItem);
            }
        }

        /// <summary>
        /// Returns the list that directly contains the step, checking this list first and then each
        /// child's subtree depth-first. It returns null when the step is absent.
        /// </summary>
        public QuestionareStepList FindContainingList(QuestionareStep inStep)
        {
            if (Values.Contains(inStep))
            {
                return this;
            }
            QuestionareStepList ret = null;
            foreach (QuestionareStep step in Values)
            {
                ret = step.Steps.FindContainingList(inStep);
                if (ret != null)
                {
                    break;
                }
            }
            return ret;
        }



      /// <summary>
      /// Looks the id up in this list first, then depth-first in the children. It returns null when
      /// the id is not found.
      /// </summary>
      public QuestionareStep FindStepById(Guid inId)
      {
        QuestionareStep ret = null;
        if (TryGetValue(inId, out ret))
        {
          return ret;
        }
        foreach (QuestionareStep step in Values)
        {
          ret = step.Steps.FindStepById(inId);
          if (ret != null)
          {
            break;
          }
        }
        return ret;
      }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            SerializationContext context = SerializationContext.GetContext(reader);
            if (context != null)
            {
                // Sets the questionnaire before base reading so that steps added during loading
                // are initialised with it.
                Initialise(context.Questionare);
            }

            base.ReadXml(reader);
        }


        /// <summary>
        /// Factory hooks for XML loading. Only the element type name Step is accepted, and every
        /// step is written with that name.
        /// </summary>
        public QuestionareStep CreateInstance(string inTypeName)
        {
            return new QuestionareStep { Index = Count };
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return inTypeName == "Step";
        }


        public string GetTypeName(QuestionareStep inInstance)
        {
            return "Step";
        }

        #region Initialisation

        public void Initialise(IQuestionare inQuestionare)
        {
            _questionare = inQuestionare;
        }

        #endregion

    }
}
