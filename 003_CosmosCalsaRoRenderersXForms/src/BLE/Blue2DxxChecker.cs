/*
 * Matches BLE scan results by advertised device name and wraps a matching device in a
 * Blue2DxxDriver.
 */
namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    using Acr.UserDialogs;
    using Plugin.BluetoothLE;

    public class Blue2DxxChecker : IProbeChecker
    {
        public bool CanHandle(IScanResult scanResult)
        {
            if (null != scanResult.Device.Name) // can be null
            {
                // The comparison is exact and case-sensitive, so "blue2-dir" or "Blue2-DIR2"
                // return false.
                if (scanResult.Device.Name == "Blue2-DIR")
                {
                    return true;
                }
            }
            return false;
        }


        public IProbeDriver CreateDriverInstance(IDevice device)
        {
            return new Blue2DxxDriver(device);
        }
 
    }
}
