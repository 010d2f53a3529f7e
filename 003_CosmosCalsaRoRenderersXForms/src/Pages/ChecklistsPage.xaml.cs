using System.ComponentModel;
using System.Linq;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, WrapInNavigationPage = true, NoHistory = false)]
    public partial class ChecklistsPage : MvxContentPage<ChecklistsViewModel>
    {
        public ChecklistsPage()
        {
            InitializeComponent();
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();
            ViewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        /// <summary>
        /// The counters set ScrollToGroup (null first, then the group) to bring that group into view.
        /// </summary>
        void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChecklistsViewModel.ScrollToGroup) && ViewModel.ScrollToGroup?.Checklists.Any() == true)
            {
                ChecklistsList.ScrollTo(ViewModel.ScrollToGroup.Checklists.First(), ViewModel.ScrollToGroup, ScrollToPosition.Start, true);
            }
        }

        /// <summary>
        /// The XAML behavior sends this same tap to ChecklistSelectCommand; this handler only
        /// clears the row highlight.
        /// </summary>
        void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
