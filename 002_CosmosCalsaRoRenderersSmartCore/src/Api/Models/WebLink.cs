namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A link shown under Extras.
    /// </summary>
    public class WebLink
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public bool UseExternalView { get; set; }
    }
}
