using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Base of every item kept in an indexed dictionary. ReadXml reads the Id and Name attributes
    /// through DoReadXml, lets the subclass read the rest, and then consumes the end tag; WriteXml
    /// writes the attributes that the subclass then adds to.
    /// </summary>
    [Serializable]
    public abstract class IndexDictionaryItemBase : IIndexedDictionaryItem, INotifyPropertyChanged
    {
        private Guid _id;
        private string _name;
        private Guid _resourceId;
        private bool _tiedToResource;

        public event PropertyChangedEventHandler PropertyChanged;

        public IndexDictionaryItemBase()
        {
            _id = Guid.NewGuid();
        }

        public IndexDictionaryItemBase(string inName) : this()
        {
            _name = inName;
        }

        public Guid Id
        {
            get { return _id; }
            set
            {
                _id = value;
                RaisePropertyChangedEvent("Id");
            }
        }

        public virtual string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChangedEvent("Name");
            }
        }

        public Guid ResourceId
        {
            get { return _resourceId; }
            set { _resourceId = value; }
        }

        public bool TiedToResource
        {
            get { return _tiedToResource; }
            set { _tiedToResource = value; }
        }

        protected void RaisePropertyChangedEvent(string inPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(inPropertyName));
        }

        /// <summary>
        /// Items are the same item when their Ids match.
        /// </summary>
        public override bool Equals(object obj)
        {
            IIndexedDictionaryItem other = obj as IIndexedDictionaryItem;
            return other != null && other.Id == _id;
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        /// <summary>
        /// Reads the element's text, whether it is plain text or a CDATA section, and leaves the
        /// reader on the node after the element. An empty element gives an empty string.
        /// </summary>
        protected static string ReadTextOrCDATASection(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return string.Empty;
            }
            reader.ReadStartElement();
            string text = string.Empty;
            if (reader.NodeType != XmlNodeType.EndElement)
            {
                text = reader.ReadContentAsString();
            }
            reader.ReadEndElement();
            return text;
        }

        /// <summary>
        /// Keeps one entry, under inLanguage: its own text, else the default language's, else the
        /// first one. An empty list stays empty.
        /// </summary>
        protected static Dictionary<string, string> ApplySingleLanguageToMultiLanguageList(Dictionary<string, string> inTexts, string inLanguage)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string text;
            if (inTexts.TryGetValue(inLanguage, out text) || inTexts.TryGetValue(Questionare.DefaultLanguage, out text))
            {
                result[inLanguage] = text;
            }
            else if (inTexts.Count > 0)
            {
                result[inLanguage] = inTexts.First().Value;
            }
            return result;
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            int depth = reader.Depth;
            IXmlLineInfo lineInfo = reader as IXmlLineInfo;
            int line = lineInfo != null ? lineInfo.LineNumber : 0;
            int position = lineInfo != null ? lineInfo.LinePosition : 0;
            string name = reader.Name;

            DoReadXml(reader);

            bool notMoved = reader.NodeType == XmlNodeType.Element && reader.Depth == depth && reader.Name == name
                && (lineInfo == null || (lineInfo.LineNumber == line && lineInfo.LinePosition == position));
            if (notMoved)
            {
                // The subclass read only attributes, so its element is skipped whole.
                reader.Skip();
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
            {
                reader.ReadEndElement();
            }
        }

        protected virtual void DoReadXml(XmlReader reader)
        {
            string value = reader.GetAttribute("Id");
            if (!string.IsNullOrEmpty(value))
            {
                _id = new Guid(value);
            }
            value = reader.GetAttribute("Name");
            if (value != null)
            {
                Name = value;
            }
            value = reader.GetAttribute("ResourceId");
            if (!string.IsNullOrEmpty(value))
            {
                _resourceId = new Guid(value);
            }
            value = reader.GetAttribute("TiedToResource");
            if (!string.IsNullOrEmpty(value))
            {
                _tiedToResource = bool.Parse(value);
            }
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("Id", _id.ToString());
            writer.WriteAttributeString("Name", Name);
            if (_resourceId != Guid.Empty)
            {
                writer.WriteAttributeString("ResourceId", _resourceId.ToString());
            }
            if (_tiedToResource)
            {
                writer.WriteAttributeString("TiedToResource", _tiedToResource.ToString());
            }
        }

        #endregion
    }
}
