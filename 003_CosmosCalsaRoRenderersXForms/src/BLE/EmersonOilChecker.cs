/*
 * Accepts a scanned BLE device as an oil tester when its advertised local name contains
 * "Oil-Tester" anywhere, and hands that device to a new EmersonOilDriver.
 */
using System;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public class EmersonOilChecker : IProbeChecker
    {
        public bool CanHandle(IScanResult scanResult)
        {
            try
            {
                // Any exception while reading the scan result is swallowed, so a malformed result
                // counts as not handled instead of breaking the scan.
                if (scanResult.AdvertisementData != null
                    && scanResult.AdvertisementData.LocalName != null
                    && scanResult.AdvertisementData.LocalName.Contains("Oil-Tester")
                    )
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

        public IProbeDriver CreateDriverInstance(IDevice device)
        {
            return new EmersonOilDriver(device);
        }
    }
}
