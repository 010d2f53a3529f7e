using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// A message (mail or SMS) the server sends when the checklist is finished, if a Send
    /// Communication action activated it. Subject and Body may hold variables.
    /// </summary>
    public class SendCommunicationResult : QuestionareResult
    {
        public static string ResultType = "SendCommunicationResult";

        public SendCommunicationResult()
            : base()
        {
            this._resultType = SendCommunicationResult.ResultType;
        }

        public CommunicationType CommunicationType { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            string value = reader.GetAttribute("Activated");
            if (value != null)
                Activated = bool.Parse(value);
            value = reader.GetAttribute("CommunicationType");
            if (!string.IsNullOrEmpty(value))
                CommunicationType = (CommunicationType)int.Parse(value);
            Recipients = reader.GetAttribute("Recipients");
            Subject = reader.GetAttribute("Subject");
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.Name == "Body")
                    Body = ReadTextOrCDATASection(reader);
                else
                    reader.Skip();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("Activated", Activated.ToString());
            writer.WriteAttributeString("CommunicationType", ((int)CommunicationType).ToString());
            writer.WriteAttributeString("Recipients", Recipients);
            writer.WriteAttributeString("Subject", Subject);
            writer.WriteStartElement("Body");
            writer.WriteCData(Body ?? string.Empty);
            writer.WriteEndElement();
        }
    }
}
