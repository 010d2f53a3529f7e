using System.ComponentModel;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// The side menu: the user, the current location with its change button, the menu and the
    /// version. It is the master of the master/detail page that holds the home screen.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Master, Title = "Menu")]
    public partial class MasterDetailMenuPage : MvxContentPage<MasterDetailMenuViewModel>
    {
        public MasterDetailMenuPage()
        {
            InitializeComponent();
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();
            ViewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        /// <summary>
        /// The view model raises CloseTrigger when a tap has been handled: the drawer closes.
        /// </summary>
        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MasterDetailMenuViewModel.CloseTrigger) && Parent is MasterDetailPage masterDetail)
                masterDetail.IsPresented = false;
        }

        void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
