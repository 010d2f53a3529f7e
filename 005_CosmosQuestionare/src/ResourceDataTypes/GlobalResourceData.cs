/*
 * Holds a Guid link, a name and a friendly type name, serialized as three attributes through
 * IXmlSerializable with no schema.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Xml.XPath;


namespace Cosmos.Questionare.ResourceDataTypes
{
    public class GlobalResourceData : IXmlSerializable
    {
        public Guid LinkedTo { get; set; }

        public string Name { get; set; }

        public String ResourceTypeFriendlyName
        {
            get;
            set;
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // LinkedTo is required, because new Guid throws when the attribute is missing or
            // malformed. The two name attributes may come back null.
            LinkedTo = new Guid(reader.GetAttribute("LinkedTo"));
            Name = reader.GetAttribute("Name");
            ResourceTypeFriendlyName = reader.GetAttribute("ResourceTypeFriendlyName");
            
            // Moves the reader off this element. WriteXml writes no child content, so there is
            // nothing further to consume.
            reader.Read();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Only attributes are written here, because under IXmlSerializable the caller opens
            // and closes the enclosing element.
            writer.WriteAttributeString("LinkedTo", this.LinkedTo.ToString());
            writer.WriteAttributeString("Name", this.Name);
            writer.WriteAttributeString("ResourceTypeFriendlyName", this.ResourceTypeFriendlyName);
        }
    }
}
