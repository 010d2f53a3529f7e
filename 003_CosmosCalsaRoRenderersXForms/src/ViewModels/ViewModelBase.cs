using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// Base of the view models that are not pages of their own (rows, panels, questions).
    /// </summary>
    public class ViewModelBase : MvxViewModel
    {
        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }
    }
}
