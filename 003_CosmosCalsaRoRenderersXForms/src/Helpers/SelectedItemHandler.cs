using Cosmos.CalsaRo.Renderers.XForms.Data;

namespace Cosmos.CalsaRo.Renderers.XForms.Helpers
{
    /// <summary>
    /// Raised by a CheckboxCtrl or RadioButtonCtrl with the option whose selection changed.
    /// </summary>
    public delegate void SelectedItemHandler(ISelectable item);
}
