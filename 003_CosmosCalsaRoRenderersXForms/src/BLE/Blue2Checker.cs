using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// The late-2019 Blue2 probe. The name must be exactly "Blue2", so the Blue2-DIR and Blue2-MFT
    /// variants, checked after this one, still reach their own checkers.
    /// </summary>
    public class Blue2Checker : IProbeChecker
    {
        static readonly string ExpectedName = "Blue2";

        public bool CanHandle(IScanResult scanResult)
        {
            return scanResult.Device?.Name == ExpectedName || scanResult.AdvertisementData?.LocalName == ExpectedName;
        }

        public IProbeDriver CreateDriverInstance(IDevice device)
        {
            return new Blue2Driver(device);
        }
    }
}
