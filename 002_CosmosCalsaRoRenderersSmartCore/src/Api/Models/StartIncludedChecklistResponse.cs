namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// The parent and the new child live checklist of an included start.
    /// </summary>
    public class StartIncludedChecklistResponse
    {
        public LiveQuestionare ParentLiveHeader { get; set; }
        public LiveQuestionare ChildLiveHeader { get; set; }
    }
}
