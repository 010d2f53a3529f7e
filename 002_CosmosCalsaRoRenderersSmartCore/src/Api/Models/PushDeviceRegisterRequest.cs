namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Registers the device push token for a user at a store. Platform: 1 Android, 2 iOS.
    /// </summary>
    public class PushDeviceRegisterRequest
    {
        public int UserId { get; set; }
        public string GroupCode { get; set; }
        public int StoreId { get; set; }
        public int Platform { get; set; }
        public string DeviceToken { get; set; }
    }
}
