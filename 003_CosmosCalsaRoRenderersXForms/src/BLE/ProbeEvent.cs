/*
 * Holds one probe update; a reading property stays null when that update carried no such value.
 */
using Cosmos.CalsaRo.Renderers.SmartCore;

namespace Cosmos.CalsaRo.Renderers.XForms.BLE
{
    public class ProbeEvent
    {
        public bool ButtonPressed { get; set; }
        public TemperatureProbeReadingData TemperatureProbeReadingData { get; set; }
        public OilQualityProbeReadingData OilQualityReadingData { get; set; }
    }
}
