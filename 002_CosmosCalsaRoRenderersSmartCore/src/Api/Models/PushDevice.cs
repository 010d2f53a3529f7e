namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A registered push device; no caller reads it.
    /// </summary>
    public class PushDevice
    {
    }
}
