/*
 * Holds two Guids, TiedToId and InsertAfterStepId, as a result that both constructors mark
 * Activated. Its priority is 50, against -50 in DynamicFollowUpQuestionare.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    public class DynamicFollowUpQuestionareTie : QuestionareResult
    {
        public DynamicFollowUpQuestionareTie()
            : base()
        {
            this._resultType = DynamicFollowUpQuestionareTie.ResultType;

            this.Activated = true;

            this._priority = 50;
        }

        public DynamicFollowUpQuestionareTie(string inName)
            : this()
        {
            this.Name = inName;

            this.Activated = true;
        }

        public Guid TiedToId { get; set; }

        public Guid InsertAfterStepId { get; set; }

        public static string ResultType = "DynamicFollowUpQuestionareTie";

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);

            // Both attributes are required, because new Guid throws when one is missing or
            // malformed.
            this.TiedToId = new Guid(reader.GetAttribute("TiedToId"));
            this.InsertAfterStepId = new Guid(reader.GetAttribute("InsertAfterStepId"));
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            // These attributes must follow the base output while its element start is still open
            // to attributes.
            writer.WriteAttributeString("TiedToId", this.TiedToId.ToString());
            writer.WriteAttributeString("InsertAfterStepId", this.InsertAfterStepId.ToString());
        }
    }
}
