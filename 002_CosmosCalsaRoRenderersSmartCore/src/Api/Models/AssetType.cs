namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Kind of asset; its id filters the store asset request.
    /// </summary>
    public class AssetType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
