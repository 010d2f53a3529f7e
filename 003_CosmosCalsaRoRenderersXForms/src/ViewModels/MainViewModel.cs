/*
 * Minimal view model whose Initialize only defers to the MvvmCross base implementation and adds no
 * state.
 */
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class MainViewModel : MvxViewModel
    {
        #region Methods

        public override Task Initialize()
        {
            return base.Initialize();
        }
        #endregion
    }
}
