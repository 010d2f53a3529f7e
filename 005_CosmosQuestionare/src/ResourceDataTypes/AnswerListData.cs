/*
 * A dictionary of answer options that is also its own item factory, plus a PassByDefault flag.
 * Every item is written under the type name Option, and only that name is accepted back, each one
 * producing a new AnswerListDataItem. The flag is written as an attribute ahead of the base
 * class's item content.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace Cosmos.Questionare.ResourceDataTypes
{
    public class AnswerListData : IndexedDictionary<AnswerListDataItem>, IIndexedDictionaryItemFactory<AnswerListDataItem>
    {
        public AnswerListData()
            : base()
        {
            // Registers this instance as the factory the base class uses to create and name items.
            Factory = this;
        }

        protected bool _passByDefault = false;

        public bool PassByDefault
        {
            get { return _passByDefault; }
            set
            {
                _passByDefault = value;
                RaisePropertyChangedEvent("PassByDefault");
            }
        }

        public override void ReadXml(XmlReader reader)
        {
            // Read before base.ReadXml, while the reader is still on the element that carries the
            // attribute. A missing or empty value keeps false. The field is set directly, so no
            // change event fires.
            string value = reader.GetAttribute("PassByDefault");

            if (string.IsNullOrEmpty(value) == false)
            {
                _passByDefault = bool.Parse(value);
            }

            base.ReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            // PassByDefault Attribute
            writer.WriteAttributeString("PassByDefault", _passByDefault.ToString());

            // Content
            base.WriteXml(writer);
        }

        #region IIndexedDictionaryItemFactory<AnswerListDataItem> Members

        public AnswerListDataItem CreateInstance(string inTypeName)
        {
            return new AnswerListDataItem();
        }

        public bool CanCreateInstance(string inTypeName)
        {
            return inTypeName == "Option";
        }

        public string GetTypeName(AnswerListDataItem inInstance)
        {
            return "Option";
        }

        #endregion

        /// <summary>
        /// Passes the same language to every option in turn.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            foreach (AnswerListDataItem item in this.Values)
            {
                item.ConvertToSingleLanguage(language);
            }
        }
    }
}
