/*
 * Keyed collection of include-checklist items that serves as its own item factory. Every item is
 * written under the element name "IncludeItem", and only that name is accepted on reading, which
 * creates a blank item to be filled from the XML. ConvertToSingleLanguage passes the call on to
 * each item.
 */
using System;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
	[Serializable]
	public class IncludeChecklistQuestionareQuestionItemList : IndexedDictionary<IncludeChecklistQuestionareQuestionItem>, IIndexedDictionaryItemFactory<IncludeChecklistQuestionareQuestionItem>
	{
		public IncludeChecklistQuestionareQuestionItemList()
		{
			this.Factory = this;
		}

		#region IIndexedDictionaryItemFactory Members

		public IncludeChecklistQuestionareQuestionItem CreateInstance(string inTypeName)
		{
			return new IncludeChecklistQuestionareQuestionItem();
		}

		public bool CanCreateInstance(string inTypeName)
		{
			return inTypeName == "IncludeItem";
		}

		public string GetTypeName(IncludeChecklistQuestionareQuestionItem inInstance)
		{
			return "IncludeItem";
		}

		#endregion

        public void ConvertToSingleLanguage(string language)
        {
            foreach (var item in Values)
            {
                item.ConvertToSingleLanguage(language);
            }
        }
	}
}
