namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Body of users/authenticate.
    /// </summary>
    public class AuthRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
