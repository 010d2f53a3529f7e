namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Body of users/authenticatehash; no caller fills it.
    /// </summary>
    public class AuthRequestByHash
    {
    }
}
