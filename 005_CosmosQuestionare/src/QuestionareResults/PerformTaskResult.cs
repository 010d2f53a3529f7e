using System.Xml;

namespace Cosmos.Questionare.QuestionareResults
{
    /// <summary>
    /// A task for the server to perform, named by TaskName, once the checklist is finished.
    /// </summary>
    public class PerformTaskResult : QuestionareResult
    {
        public static string ResultType = "PerformTask";

        public PerformTaskResult()
            : base()
        {
            this._resultType = PerformTaskResult.ResultType;
        }

        public string TaskName { get; set; }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            TaskName = reader.GetAttribute("TaskName");
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            if (TaskName != null)
            {
                writer.WriteAttributeString("TaskName", TaskName);
            }
        }
    }
}
