/*
 * Presentation hint with no bundle that only says whether closing all modals is animated, animated
 * by default.
 */
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class CloseAllModalsPresentationHint : MvxPresentationHint
    {
        public CloseAllModalsPresentationHint(bool animated = true):base((MvxBundle)null)
        {
            Animated = animated;
        }

        public bool Animated { get; set; }
    }
}
