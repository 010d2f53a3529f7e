/*
 * Lists a multi-choice question's options. When read from XML, the list creates them through
 * itself as item factory. When it refers to a resource, it builds them from that resource's answer
 * list and takes PassByDefault from the resource. During that load each new option is announced
 * through one of two internal events, chosen by whether the resource item is marked correct.
 */
using System;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Carries the option just loaded to handlers of the load events.
    /// </summary>
    public class MultiChoiceQuestionOptionLoadedEventArgs : EventArgs
    {
        private MultiChoiceQuestionareOption _option;

        public MultiChoiceQuestionOptionLoadedEventArgs(MultiChoiceQuestionareOption option)
        {
            _option = option;
        }

        public MultiChoiceQuestionareOption Option
        {
            get
            {
                return _option;
            }
        }
    }

    [Serializable]
    public class MultiChoiceQuestionareOptionList : IndexedDictionary<MultiChoiceQuestionareOption>, IIndexedDictionaryItemFactory<MultiChoiceQuestionareOption>
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing else subscribes.
        /// </summary>
        internal event EventHandler<MultiChoiceQuestionOptionLoadedEventArgs> CorrectOptionLoaded = (a, b) =>
        {
            return;
        };

        internal event EventHandler<MultiChoiceQuestionOptionLoadedEventArgs> IncorrectOptionLoaded = (a, b) =>
        {
            return;
        };

        public MultiChoiceQuestionareOptionList()
        {
            this.Factory = this;
        }

        protected override bool SupportsLoadingFromResource
        {
            get
            {
                return true;
            }
        }

        public bool PassByDefault { get; set; }

        protected override void LoadFromResource(XmlReader reader)
        {
            // get the resources from the questionare
            //      in the serialization context
            SerializationContext context = SerializationContext.GetContext(reader);

            // see if this resource exists
            IResource res = null;
            // A missing resource, or data that is not an answer list, leaves both the list and
            // PassByDefault unchanged.
            if (context.Questionare.ResourceManager.TryGetValue(this.ResourceId, out res))
            {
                // ok, find it's data
                if (res.Data is ResourceDataTypes.AnswerListData)
                {
                    var inResource = (ResourceDataTypes.AnswerListData)res.Data;

                    // get pass by default
                    this.PassByDefault = inResource.PassByDefault;

                    int index = 0;
                    foreach (ResourceDataTypes.AnswerListDataItem item in inResource.Values)
                    {
                        var newOption = new MultiChoiceQuestionareOption(item);

                        // The option is added before its event fires, so handlers already find it
                        // in the list.
                        this.Add(newOption);

                        // Fire appropriate event
                        if(item.IsCorrect)
                            CorrectOptionLoaded(this, new MultiChoiceQuestionOptionLoadedEventArgs(newOption));
                        else
                            IncorrectOptionLoaded(this, new MultiChoiceQuestionOptionLoadedEventArgs(newOption));
                        
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Reduces each option's texts to the given language and renames each option after its text
        /// in that language.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            foreach (MultiChoiceQuestionareOption q in this.Values)
            {
                q.ConvertToSingleLanguage(language);
            }
        }

        #region IIndexedDictionaryItemFactory<MultiChoiceQuestionareOption> Members

        /// <summary>
        /// Any type name gives a plain option. CanCreateInstance accepts only "Option", the name
        /// GetTypeName writes.
        /// </summary>
        public MultiChoiceQuestionareOption CreateInstance(string inTypeName)
        {
            return new MultiChoiceQuestionareOption();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return (inTypeName == "Option");
        }

        public string GetTypeName(MultiChoiceQuestionareOption inInstance)
        {
            return "Option";
        }

        #endregion
    }
}
