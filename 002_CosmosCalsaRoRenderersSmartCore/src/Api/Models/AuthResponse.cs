namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Sign-in answer. An empty Key means the client keeps basic auth; Signature is checked by Security.VerifyAuthReponse.
    /// </summary>
    public class AuthResponse
    {
        public bool Authenticated { get; set; }
        public string Key { get; set; }
        public int UserId { get; set; }
        public string Signature { get; set; }
    }
}
