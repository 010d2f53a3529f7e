using System;
using System.Reactive.Linq;
using Plugin.BluetoothLE;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    /// <summary>
    /// This should change to another checker later on when we have multiple MFT BLE; this checker is for Blue2-MFT hardware that has been branded by MFT;  this is the same hardware as Blue2-DX-07 and -08
    /// </summary>
    public class Blue2MFTDriver : Blue2DxxDriver
    {
        static string RITS_SERVICE_UUID = "643533F2-982E-4761-9EAA-BBB072119496";
        static string RITS_UNLOCK_CHARACTERISTIC_UUID = "64352456-982E-4761-9EAA-BBB072119496";
        
        public Blue2MFTDriver(IDevice device) : base(device)
		{

		}

        // On MFT's RITS, turn on light/sound and start recording
        public override async Task AppDidCapture()
        {
            try
            {
                await _device
                     ?.WriteCharacteristic(new Guid(RITS_SERVICE_UUID), new Guid(RITS_UNLOCK_CHARACTERISTIC_UUID), new byte[] { (byte)1 });
            }
            catch (Exception e)
            {
                // MFT devices with base class may throw this at us - we will ignore
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Expects exactly 6 bytes: a 4-byte float temperature, a button byte at index 4 and error
        /// flags at index 5. Any other length yields null rather than a reading.
        /// </summary>
        protected override TemperatureProbeReadingData CreateDataFromProbeData(byte[] tempCharData)
        {
            if (tempCharData.Length != 6)
            {
                // don't know what bytes are in this MFT probe reading just yet
                return null;
            }

            // not sure if we need some other enum type since blue2 base class may apply to other device
            TemperatureProbeReadingData data = new TemperatureProbeReadingData(TemperatureProbeReadingSource.Blue);

            // Each bit of this byte is a separate flag, so several errors can be set at once. A
            // zero byte leaves every flag false.
            var errorByte = tempCharData[5]; //bool thermocoupleMissing
            if (errorByte != 0)
            {
                // T05-46109A.pdf - page 725 Error Code
                Console.WriteLine(string.Format("Error byte {0}", errorByte));
                data.ThermocoupleMissing = (errorByte & (byte)1) != 0;
                data.LowError = (errorByte & (byte)2) != 0;
                data.HighError = (errorByte & (byte)4) != 0;
                data.InLightSleep = (errorByte & (byte)8) != 0;
                data.BatteryError = (errorByte & (byte)16) != 0;
                data.CalibrationError = (errorByte & (byte)32) != 0;
                data.ProbeUnstableNotOkToRecord =(errorByte & (byte)64) != 0;
            }
            // Reads bytes 0 to 3 in the platform's byte order, which BitConverter does not fix.
            float temperature = BitConverter.ToSingle(tempCharData, 0);
            // Bit 2 of byte 4 reports that the probe's record button is held down.
            bool recordButtonDown = ((tempCharData[4] & (byte)4) != 0);
            data.CaptureRequested = recordButtonDown;

            data.TemperatureInCelsius = temperature;
            // A reading is stable only when the probe does not flag itself unstable and the value
            // is between 60 and 93.3 °C inclusive. For example, 59.9 is not stable, while 60 and
            // 93.3 are.
            if (!data.ProbeUnstableNotOkToRecord)
            {
                if (temperature >= 60
                    && temperature <= 93.3)
                {
                    // OK to say 60.5C is hot enough because it is supposed to be 141F

                    data.ProbeSaysItIsStable = true;
                }
            }

            return data;
        }
    }
}
