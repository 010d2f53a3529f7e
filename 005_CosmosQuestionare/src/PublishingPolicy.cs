/*
 * Holds a named set of publishing rules and reads and writes them as a nested Rules element after
 * the base item's XML.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Defines a list of publishing rules
    /// </summary>
    public class PublishingPolicy : IndexDictionaryItemBase, IPublishingPolicy
    {
        protected PublishingRuleList _rules;

        #region Constructor/Initialization

        public PublishingPolicy()
        {
            // Each new policy gets a fresh GUID string as its name, so default names do not
            // collide.
            Name = Guid.NewGuid().ToString();
            _rules = new PublishingRuleList();
        }

        #endregion

        #region Properties
        public PublishingRuleList PublishingRules
        {
            get
            {
                return _rules;
            }
        }
        #endregion //Properties

        #region IXmlSerializable Interface
        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            reader.ReadStartElement();
            // Consumes child nodes until the parent's end element. A Rules element is handed to
            // the rule list, and any other node is skipped one read at a time.
            while( reader.NodeType != XmlNodeType.EndElement )
            {
                if (reader.Name == "Rules")
                {
                    _rules.ReadXml(reader);
                }
                else
                {
                    reader.Read();
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            writer.WriteStartElement("Rules");
            _rules.WriteXml(writer);
            writer.WriteEndElement();
        }
        #endregion
    }
}
