namespace Cosmos.CalsaRo.Renderers.XForms.Data
{
    /// <summary>
    /// An option that a CheckboxCtrl or RadioButtonCtrl shows and selects.
    /// </summary>
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
}
