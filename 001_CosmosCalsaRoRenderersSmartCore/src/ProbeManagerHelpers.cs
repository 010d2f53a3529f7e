/*
 * Holds shared probe types: the Bluetooth adapter states, and the delegates for button, status,
 * connect, disconnect and loss events. It also holds the display strings for unstable or
 * out-of-range temperatures, with a check that recognises them, and a bag of connected-device
 * details.
 */
namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public enum BluetoothAdapterStatus
	{
		/// <summary>
		/// Implicit values run from Unknown = 0 to PoweredOn = 5.
		/// </summary>
		Unknown, Resetting, Unsupported, Unauthorized, PoweredOff, PoweredOn
	}

    public delegate void TemperatureProbeButtonPressedEventHandler(TemperatureProbeReadingEventArgs args);

	public delegate void ProbeManagerStatusEventHandler(ProbeManagerStatusEventArgs args);

	public delegate void ProbeConnectedEventHandler(ProbeConnectedEventArgs args);

	public delegate void ProbeDisconnectedEventHandler(ProbeDisconnectedEventArgs args);
    
    /// <summary>
    /// Reuses ProbeDisconnectedEventArgs, so a lost probe carries the same WillReconnect, name and
    /// id fields as a disconnect.
    /// </summary>
    public delegate void ProbeLostEventHandler(ProbeDisconnectedEventArgs args);

    public static class TemperatureProbeConstants
    {
        //Each of these is individually localisable
        public static string TemperatureStabilisingText = " ↕ ";
        /// <summary>
        /// These are mutable static fields rather than const, so localisation can replace them at
        /// runtime.
        /// </summary>
        public static string TemperatureStabilisingDownText = " ↓ ";
        public static string TemperatureStabilisingUpText = " ↑ ";
        public static string TemperatureStabilisingOutOfRangeText = "R";
        public static string TemperatureTooLowText = "Lo ";
        public static string TemperatureTooHighText = "Hi ";

        /// <summary>
        /// Compares with ordinal string equality against the values the fields hold at call time.
        /// After localisation the replaced texts match and the old defaults no longer do; any other
        /// string, such as a numeric reading, returns false.
        /// </summary>
        public static bool IsAConstant(string s)
        {
            if (s == TemperatureProbeConstants.TemperatureStabilisingText ||
                s == TemperatureProbeConstants.TemperatureStabilisingDownText ||
                s == TemperatureProbeConstants.TemperatureStabilisingUpText ||
                s == TemperatureProbeConstants.TemperatureStabilisingOutOfRangeText ||
                s == TemperatureProbeConstants.TemperatureStabilisingDownText ||
                s == TemperatureProbeConstants.TemperatureTooLowText ||
                s == TemperatureProbeConstants.TemperatureTooHighText)
            {
                return true;
            }

            return false;
        }
    }

    public class ProbeDeviceInfo
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public int BatteryLevel { get; set; }
    }
}
