/*
 * Holds the answers of a multi-answer question. When read from XML, the list creates its items
 * through itself as factory. When the list refers to a resource, it builds them from that
 * resource's answer list. Each answer in it can be reduced to one language.
 */
using System;
using System.Linq;
using System.Xml;

namespace Cosmos.Questionare
{
    [Serializable]
    public class MultiAnswerQuestionareAnswerList : IndexedDictionary<IMultiAnswerQuestionareAnswer>, IIndexedDictionaryItemFactory<IMultiAnswerQuestionareAnswer>
    {
        public MultiAnswerQuestionareAnswerList()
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

        /// <summary>
        /// Looks up ResourceId in the resource manager of the questionnaire taken from the reader's
        /// serialization context. If no resource matches, or its data is not an answer list,
        /// nothing is added. Otherwise each item becomes a new answer with its IsCorrect value
        /// copied.
        /// </summary>
        protected override void LoadFromResource(XmlReader reader)
        {
            // get the resources from the questionare
            //      in the serialization context
            SerializationContext context = SerializationContext.GetContext(reader);

            // see if this resource exists
            IResource res = null;
            if (context.Questionare.ResourceManager.TryGetValue(this.ResourceId, out res))
            {
                // ok, find it's data
                if (res.Data is ResourceDataTypes.AnswerListData)
                {
                    foreach (ResourceDataTypes.AnswerListDataItem item in ((ResourceDataTypes.AnswerListData)res.Data).Values)
                    {
                        Add(new MultiAnswerQuestionareAnswer(item));
                    }
                }
            }
        }

        #region IIndexedDictionaryItemFactory<IMultiAnswerQuestionareAnswer> Members

        /// <summary>
        /// Any type name yields a plain answer. CanCreateInstance is the gate: it accepts only
        /// "Answer", the same name GetTypeName writes.
        /// </summary>
        public IMultiAnswerQuestionareAnswer CreateInstance(string inTypeName)
        {
            return new MultiAnswerQuestionareAnswer();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return (inTypeName == "Answer");
        }

        public string GetTypeName(IMultiAnswerQuestionareAnswer inInstance)
        {
            return "Answer";
        }

        #endregion

        public void ConvertToSingleLanguage(string language)
        {
            foreach (IMultiAnswerQuestionareAnswer answer in this.Values)
            {
                answer.ConvertToSingleLanguage(language);
            }
        }
    }
}
