/*
 * Matches a scan result to a probe type and creates its driver.
 */
using Acr.UserDialogs;
using Plugin.BluetoothLE;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
	public interface IProbeChecker
    {
        bool CanHandle(IScanResult scanResult);
		IProbeDriver CreateDriverInstance(IDevice device);
    }
    
}
