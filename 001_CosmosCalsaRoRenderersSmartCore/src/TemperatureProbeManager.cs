/*
 * Defines the data that probe managers raise: where a temperature reading came from, raw and
 * stable values with per-condition error flags for temperature and oil readings, and
 * event-argument types for readings, connection, disconnection and adapter status. Error flags are
 * stored separately and combined on demand by HasErrors, so setting any one flag marks the reading
 * as in error.
 */
using System;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public enum TemperatureProbeReadingSource
    {
        Unknown = 0,
        Thermocouple = 1,
        Ir = 2,
        /// <summary>
        /// Members after Ir take implicit values counting on from 2: Bluetooth is 3, Jack 4,
        /// Bluetooth2 5, Blue 6, Thermapen 7 and Immediate 8. Inserting a member here renumbers all
        /// that follow.
        /// </summary>
        Bluetooth,
        Jack,
        Bluetooth2,
        Blue,
        Thermapen,
        Immediate,
    }

    public class TemperatureProbeReadingData
    {
        public TemperatureProbeReadingData(TemperatureProbeReadingSource source)
        {
            this.Source = source;
        }

        public TemperatureProbeReadingSource Source { get; set; }
        /// <summary>
        /// Both temperatures are nullable, so a reading can carry a current value, a stable value,
        /// both or neither.
        /// </summary>
        public float? TemperatureInCelsius { get; set; }
        public float? StableTemperatureInCelsius { get; set; }
        public bool ProbeSaysItIsStable { get; set; }
        public bool CaptureRequested { get; set; }
        /// <summary>
        /// Computed from the six error flags on each read. ProbeUnstableNotOkToRecord and
        /// ProbeSaysItIsStable do not count, so an unstable reading with no error flag set gives
        /// false.
        /// </summary>
        public bool HasErrors { get { return this.InLightSleep || this.ThermocoupleMissing ||  this.LowError ||  this.HighError ||  this.BatteryError ||  this.CalibrationError; } }    
        public bool ProbeUnstableNotOkToRecord { get; set; }
        public bool InLightSleep { get; set; }
        public bool ThermocoupleMissing { get; set; }
        public bool LowError { get; set; }
        public bool HighError { get; set; }
        public bool BatteryError { get; set; }
        public bool CalibrationError { get; set; }
    }

    public class OilQualityProbeReadingData
    {
        public OilQualityProbeReadingData()
        {
        }

        public float? OilTpm { get; set; }
        public bool ProbeSaysItIsStable { get; set; }
        public bool CaptureRequested { get; set; }
        /// <summary>
        /// Same rule as the temperature version but over five flags, since oil readings have no
        /// ThermocoupleMissing.
        /// </summary>
        public bool HasErrors { get { return this.InLightSleep || this.LowError || this.HighError || this.BatteryError || this.CalibrationError; } }
        public bool ProbeUnstableNotOkToRecord { get; set; }
        public bool InLightSleep { get; set; }
        public bool LowError { get; set; }
        public bool HighError { get; set; }
        public bool BatteryError { get; set; }
        public bool CalibrationError { get; set; }
    }

    public delegate void TemperatureReadingObtainedEventHandler(TemperatureProbeReadingEventArgs args);

    /// <summary>
    /// Built in one of two shapes. The string constructor leaves ReadingData null, and the data
    /// constructor leaves Reading and StabilisedReading null, so handlers must check which one they
    /// received.
    /// </summary>
    public class TemperatureProbeReadingEventArgs : EventArgs
    {
        public TemperatureProbeReadingEventArgs(string reading, string stabilisedReading)
        {
            Reading = reading;
            StabilisedReading = stabilisedReading;
        }

        public TemperatureProbeReadingEventArgs(TemperatureProbeReadingData data)
        {
            ReadingData = data;
        }


        public string Reading { get; private set; }
        public string StabilisedReading { get; private set; }
        public TemperatureProbeReadingData ReadingData { get; private set; }
    }


    public class OilQualityProbeReadingEventArgs : EventArgs
    {
        public OilQualityProbeReadingEventArgs(OilQualityProbeReadingData data)
        {
            ReadingData = data;
        }


        public OilQualityProbeReadingData ReadingData { get; private set; }
    }


    public class ProbeConnectedEventArgs : EventArgs
    {
        public ProbeConnectedEventArgs(int batteryLevel, string deviceName, string id)
        {
            DeviceId = id;
            DeviceName = deviceName;
			BatteryLevel = batteryLevel;
        }

        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }

        public int BatteryLevel { get; private set; }
    }

    public class ProbeDisconnectedEventArgs : EventArgs
    {
        public ProbeDisconnectedEventArgs(bool reconnecting, string deviceName, string id)
        {
            DeviceId = id;
            DeviceName = deviceName;
            WillReconnect = reconnecting;
        }

        public bool WillReconnect { get; private set; }
        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }
    }

    public class ProbeManagerStatusEventArgs : EventArgs
	{
		/// <summary>
		/// operationMessage defaults to an empty string, so OperationStatus is not null when only
		/// the adapter status is given.
		/// </summary>
		public ProbeManagerStatusEventArgs(BluetoothAdapterStatus adapterStatus, string operationMessage = "")
		{
            OperationStatus = operationMessage;
            AdapterStatus = adapterStatus;
		}

		public string OperationStatus { get; private set; }
        public BluetoothAdapterStatus AdapterStatus { get; private set; }
    }
}
