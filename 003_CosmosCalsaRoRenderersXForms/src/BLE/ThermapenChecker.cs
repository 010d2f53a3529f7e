using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// Thermapen (BlueTherm) thermometers: the device or advertised name starts with "Thermapen".
    /// </summary>
    public class ThermapenChecker : IProbeChecker
    {
        static readonly string NamePrefix = "Thermapen";

        public bool CanHandle(IScanResult scanResult)
        {
            return (scanResult.Device?.Name?.StartsWith(NamePrefix) ?? false)
                || (scanResult.AdvertisementData?.LocalName?.StartsWith(NamePrefix) ?? false);
        }

        public IProbeDriver CreateDriverInstance(IDevice device)
        {
            return new ThermapenDriver(device);
        }
    }
}
