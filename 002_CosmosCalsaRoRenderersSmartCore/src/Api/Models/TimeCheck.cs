namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// The server time, as text.
    /// </summary>
    public class TimeCheck
    {
        public string UtcTime { get; set; }
    }
}
