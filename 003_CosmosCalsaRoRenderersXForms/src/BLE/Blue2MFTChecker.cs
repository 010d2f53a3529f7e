using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// This should change to another checker later on when we have multiple MFT BLE probes;
    /// this checker is for Blue2-MFT hardware that has been branded by MFT;
    /// this is the same hardware as Blue2-DX-07 and -08
    /// </summary>
    public class Blue2MFTChecker : IProbeChecker
    {
        static readonly string ExpectedName = "Blue2-MFT";

        /// <summary>
        /// Matches either the device name or the advertised local name, exactly and
        /// case-sensitively. Any exception while reading them counts as no match.
        /// </summary>
        public bool CanHandle(IScanResult scanResult)
        {
            try
            {
                // just being careful
                if (scanResult.Device.Name != null && scanResult.Device.Name == ExpectedName || scanResult?.AdvertisementData?.LocalName == ExpectedName)
                {
                    return true;
                }
            }
            catch
            {
                // probably don't care if it failed - but let's continue
            }

            return false;
        }

        /// <summary>
        /// Each call builds a new driver bound to the given device.
        /// </summary>
        public IProbeDriver CreateDriverInstance(IDevice device)
        {
            return new Blue2MFTDriver(device);
        }
    }
}
