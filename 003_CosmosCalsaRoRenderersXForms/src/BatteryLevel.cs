namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// The probe battery strip shown beside a reading, in 25% bands (see the question view
    /// models' SetBatteryFromProbeValue).
    /// </summary>
    public enum BatteryLevel
    {
        Battery25,
        Battery50,
        Battery75,
        Battery100
    }
}
