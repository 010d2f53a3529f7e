/*
 * Accepts a scanned BLE device when its advertised local name begins with "QsrHandle", and creates
 * a QsrHandleDriver for it.
 */
using System;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public class QsrHandleChecker : IProbeChecker
    {
        public bool CanHandle(IScanResult scanResult)
        {
            try
            {
                // Only the advertisement's local name is checked here, and a scan result without
                // one is rejected.
                if (scanResult.AdvertisementData != null
                    && scanResult.AdvertisementData.LocalName != null
                    && scanResult.AdvertisementData.LocalName.StartsWith("QsrHandle")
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
            return new QsrHandleDriver(device);
        }
    }
}
