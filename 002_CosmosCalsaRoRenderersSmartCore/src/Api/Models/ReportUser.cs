namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// The user as named in reports.
    /// </summary>
    public class ReportUser
    {
        public int Id { get; set; }
        public string Username { get; set; }
    }
}
