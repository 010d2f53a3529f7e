/*
 * A named category that groups references to existing steps and questions of a questionnaire.
 * WriteXml lists each referenced item's id with a Type of Step or Question. DoReadXml resolves
 * those ids against the questionnaire in the current SerializationContext, so the steps and
 * questions must already be loaded when categories are read. Merge copies only the name.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

using System.Collections.ObjectModel;
using Cosmos;

namespace Cosmos.Questionare.ResourceDataTypes
{
    public class ReportingCategory : IndexDictionaryItemBase
    {
        /// <summary>
        /// Holds the step and question objects found in the questionnaire itself, not copies.
        /// </summary>
        private ObservableCollection<IndexDictionaryItemBase> _items;

        public ReportingCategory()
            : base()
        {
            _items = new ObservableCollection<IndexDictionaryItemBase>();
        }

        public ReportingCategory(string inName)
            : base(inName)
        {
            _items = new ObservableCollection<IndexDictionaryItemBase>();
        }

        public ObservableCollection<IndexDictionaryItemBase> Items
        {
            get { return _items; }
        }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // The context is dereferenced right away, and its questionnaire is used inside the
            // item loop, so both must be set.
            SerializationContext context = SerializationContext.GetContext(reader);

            IQuestionare questionare = context.Questionare;

            // A self-closing category element has no Items child, so reading stops here.
            if (reader.IsEmptyElement == true)
                return;

            reader.Read();
            
            if (reader.Name == "Items")
            {
                if (reader.IsEmptyElement == false)
                {
                    reader.Read();

                    while (reader.Name == "Item")
                    {
                        Guid id = Guid.Empty;

                        // A missing or unparseable ItemId leaves Guid.Empty, which is then looked
                        // up like any other id.
                        Guid.TryParse(reader.GetAttribute("ItemId"), out id);

                        // Only the text Step selects a step lookup; any other Type, or none, is
                        // treated as a question. Ids that resolve to nothing are skipped without
                        // an error.
                        if (reader.GetAttribute("Type") == "Step")
                        {
                            IndexDictionaryItemBase item = questionare.Steps.FindStepById(id);

                            if (item != null)
                            {
                                this.Items.Add(item);
                            }
                        }
                        else
                        {
                            IndexDictionaryItemBase item = (IndexDictionaryItemBase) questionare.FindQuestion(id);

                            if (item != null)
                            {
                                this.Items.Add(item);
                            }
                        }

                        // Item elements carry only attributes, so one Read moves to the next Item
                        // or to the Items end tag.
                        reader.Read();
                    }

                    // Steps past the Items end tag.
                    reader.Read();
                }
                else
                {
                    reader.Read();
                }
            }
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            writer.WriteStartElement("Items");

            foreach (var item in this.Items)
            {
                writer.WriteStartElement("Item");

                writer.WriteAttributeString("ItemId", item.Id.ToString());

                // Anything that is not an IQuestionareStep is written with the Type Question.
                if (item is IQuestionareStep)
                {
                    writer.WriteAttributeString("Type", "Step");
                }
                else
                {
                    writer.WriteAttributeString("Type", "Question");
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Only the name is taken from the other category, and this category's Items stay as they
        /// are.
        /// </summary>
        public void Merge(ReportingCategory inToMergeWith)
        {
            this.Name = inToMergeWith.Name;
        }
    }
}
