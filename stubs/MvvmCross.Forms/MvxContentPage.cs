// Stand-in for MvvmCross.Forms (library not served here): pages whose binding context is their
// view model. Appearing and disappearing drive the view model's view lifecycle.
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross.Forms.Views
{
    public class MvxContentPage : ContentPage
    {
        protected virtual void OnViewModelSet()
        {
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is IMvxViewModel)
                OnViewModelSet();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var viewModel = BindingContext as IMvxViewModel;
            viewModel?.ViewAppearing();
            viewModel?.ViewAppeared();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var viewModel = BindingContext as IMvxViewModel;
            viewModel?.ViewDisappearing();
            viewModel?.ViewDisappeared();
        }
    }

    public class MvxContentPage<TViewModel> : MvxContentPage where TViewModel : class, IMvxViewModel
    {
        public TViewModel ViewModel
        {
            get => BindingContext as TViewModel;
            set => BindingContext = value;
        }
    }

    /// <summary>
    /// In this stub it adds nothing to MasterDetailPage; MvvmCross's MvxMasterDetailPage also
    /// carries a view model and drives its lifecycle.
    /// </summary>
    public class MvxMasterDetailPage : MasterDetailPage
    {
    }
}
