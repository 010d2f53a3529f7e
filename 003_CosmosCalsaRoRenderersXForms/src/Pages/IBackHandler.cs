/*
 * Flags whether the back button is overridden and receives a going-back call.
 */
namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    public interface IBackHandler
    {
        bool EnableBackButtonOverride { get; }
        void GoingBack();
    }
}
