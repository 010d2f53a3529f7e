/*
 * Wraps an XML-serializable data object together with an id, a display name and a friendly type
 * name, and tracks the payload's runtime type name as a string. That string drives both directions
 * of persistence: WriteXml stores it as the Type attribute of a Data element, and ReadXml resolves
 * it back to a type and constructs the payload. GetContent uses the same string to deep-copy the
 * payload through an XML round trip that assigns new ids. A payload of GlobalResourceData makes
 * the resource report itself as global and take its friendly type name from that payload.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public class Resource : IResource, IXmlSerializable, INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Fields

        /// <summary>
        /// Given a fresh Guid by every constructor and overwritten only by ReadXml.
        /// </summary>
        private Guid _id;
        private string _name;
        private string _resourceTypeFriendlyName;
        /// <summary>
        /// Holds the type name from GetType().ToString(), a namespace-qualified name without an
        /// assembly, which ResourceDataType feeds to Type.GetType.
        /// </summary>
        private string _resourceDataType;

        private IXmlSerializable _data;

        #endregion

        #region Constructor

        public Resource()
        {
            _id = Guid.NewGuid();
        }

        public Resource(string inResourceTypeFriendlyName)
            : this()
        {
            _resourceTypeFriendlyName = inResourceTypeFriendlyName;
        }

        /// <summary>
        /// inResourceData must be non-null, because its runtime type name is taken before it is
        /// stored.
        /// </summary>
        public Resource(IXmlSerializable inResourceData, string inName, string inResourceTypeFriendlyName)
            : this()
        {
            _name = inName;
            _resourceTypeFriendlyName = inResourceTypeFriendlyName;

            // can use Type.GetType() to return a live type from this string
            _resourceDataType = inResourceData.GetType().ToString();

            _data = inResourceData;
        }

        #endregion

        #region Properties

        public IXmlSerializable Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                // Keeps the recorded type name in step with the payload, so a non-null value is
                // required here.
                _resourceDataType = _data.GetType().ToString();
            }
        }

        private bool IsGlobal
        {
            get
            {
                if (_data == null)
                {
                    return false;
                }

                return _data is ResourceDataTypes.GlobalResourceData;
            }
        }

        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                // Name is the only property here that raises PropertyChanged.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public string Location
        {
            get
            {
                if (!IsGlobal)
                {
                    return "Local";
                }

                return "Global";
            }
        }

        public string ResourceTypeFriendlyName
        {
            get
            {
                if (!IsGlobal)
                {
                    return _resourceTypeFriendlyName;
                }

                // For global data, the payload's own friendly name replaces the one passed to the
                // constructor.
                return ((ResourceDataTypes.GlobalResourceData)_data).ResourceTypeFriendlyName;
            }
        }

        #endregion

        #region Public Methods

        public object GetContent()
        {

            // Serializing and then deserializing the same type yields a separate copy of the
            // payload instead of a shared reference.
            XmlSerializer xmlSerializer = new XmlSerializer(ResourceDataType);

            StringBuilder sb = new StringBuilder();
            TextWriter textWriter = new StringWriter(sb);
            xmlSerializer.Serialize(textWriter, _data);

            // The serialized text is routed through CopyHelper.GenerateNewIds before it is read
            // back, so the copy is built from the rewritten text.
            string x = CopyHelper.GenerateNewIds(sb.ToString());

            xmlSerializer = new XmlSerializer(ResourceDataType);
            TextReader textReader = new StringReader(x);
            return xmlSerializer.Deserialize(textReader);
        }

        #endregion

        #region Private Methods

        private Type ResourceDataType
        {
            get
            {
                // Type.GetType returns null when the stored name cannot be resolved, and ReadXml
                // rejects that case.
                return Type.GetType(_resourceDataType);
            }
        }

        #endregion

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // These attributes belong to the enclosing Resource element and must be read before
            // ReadStartElement moves the reader past it.
            _id = new Guid(reader.GetAttribute("Id"));
            _name = reader.GetAttribute("Name");
            _resourceTypeFriendlyName = reader.GetAttribute("ResourceTypeFriendlyName");

            reader.ReadStartElement();

            // The reader is now on the Data element written by WriteXml, so Type comes from that
            // element.
            _resourceDataType = reader.GetAttribute("Type");
            Type resourceDataType = ResourceDataType;
            // Only concrete IXmlSerializable types are accepted, because the new object is cast to
            // that interface and then filled by its own ReadXml.
            if (resourceDataType == null
                || resourceDataType.IsAbstract
                || !typeof(IXmlSerializable).IsAssignableFrom(resourceDataType))
            {
                throw new XmlException("Unsupported resource data type: " + _resourceDataType);
            }
            ConstructorInfo constructor = resourceDataType.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
            {
                throw new XmlException("Unsupported resource data type: " + _resourceDataType);
            }
            _data = (IXmlSerializable)constructor.Invoke(null);
            _data.ReadXml(reader);

            // The closing Resource tag is consumed only when the payload's ReadXml leaves the
            // reader positioned on it.
            if (reader.Name == "Resource" && reader.NodeType == XmlNodeType.EndElement)
            {
                reader.ReadEndElement();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // The caller writes the enclosing element, so these values become its attributes,
            // which ReadXml reads first.
            writer.WriteAttributeString("Id", _id.ToString());
            writer.WriteAttributeString("Name", _name);
            writer.WriteAttributeString("ResourceTypeFriendlyName", _resourceTypeFriendlyName);

            writer.WriteStartElement("Data");
            writer.WriteAttributeString("Type", _resourceDataType);

            _data.WriteXml(writer);

            writer.WriteEndElement(); // end data 
        }

        #endregion
    }
}
