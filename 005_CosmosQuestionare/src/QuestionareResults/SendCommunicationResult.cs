/*
 * Holds a message result's activation flag, communication type and subject, and saves and loads
 * them as attributes of its XML element, each after the base result's own data.
 */
using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// A message (mail or SMS) the server sends when the checklist is finished, if a Send
    /// Communication action activated it. Its Subject may hold variables.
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
        public string Subject { get; set; }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // A missing Activated attribute leaves the flag unchanged; bool.Parse reads back the
            // "True" or "False" that WriteXml writes.
            string value = reader.GetAttribute("Activated");
            if (value != null)
                Activated = bool.Parse(value);
            value = reader.GetAttribute("CommunicationType");
            // The type is stored as its enum's integer value, so a missing or empty attribute
            // keeps the current type.
            if (!string.IsNullOrEmpty(value))
                CommunicationType = (CommunicationType)int.Parse(value);
            Subject = reader.GetAttribute("Subject");
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteAttributeString("Activated", Activated.ToString());
            writer.WriteAttributeString("CommunicationType", ((int)CommunicationType).ToString());
            writer.WriteAttributeString("Subject", Subject);
        }
    }
}
