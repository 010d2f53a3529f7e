namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// A device shown as a list item; tapping one clears the list's selection
    /// (CentralPage.ItemTapped).
    /// </summary>
    public class DeviceModel
    {
    }
}
