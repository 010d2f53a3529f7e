/*
 * Builds the central detail page and, in its constructor, binds named XAML elements to view-model
 * properties by name, grouped into title, checklists, in-progress, follow-up and finished-not-sent
 * panels. Each panel's number label takes its text from a count, its colour from NumberColour and
 * its visibility from IsBusy through InverseBooleanConverter. Each panel's frame takes MainColour.
 * The nameof strings are resolved at runtime against each element's BindingContext, so a property
 * that context lacks gives a binding that does not update rather than a compile error.
 */
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [MvxMasterDetailPagePresentation(
        MasterDetailPosition.Detail, 
        Position = MasterDetailPosition.Detail,
        WrapInNavigationPage = true,
        NoHistory = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CentralPage : MvxContentPage<CentralViewModel>
    {

        /// <summary>
        /// Every binding is set once here, and the page itself adds no handlers or state beyond
        /// them.
        /// </summary>
        public CentralPage()
        {
            // This must run before any SetBinding call, because the named element fields are only
            // assigned while the XAML loads; calling SetBinding on them earlier would throw a
            // NullReferenceException.
            InitializeComponent();

            // The title label's text colour is bound to BackColour, not NumberColour.
            PanelTitleView.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.BackColour));

            ChecklistsTitleView.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.BackColour));

            PanelTitleView.SetBinding(Label.TextProperty,
                nameof(ChecklistsMajorPanelViewModel.Title));

            ColourFrame.SetBinding(BoxView.ColorProperty,
                nameof(ChecklistsMajorPanelViewModel.MainColour));

            // The indicator's IsRunning and IsVisible both follow IsBusy, so it is hidden whenever
            // it is not running.
            IsLoadingChecklistsPanel.SetBinding(ActivityIndicator.IsRunningProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy));

            IsLoadingChecklistsPanel.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy));

            ChecklistsNumber.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.NumberColour));

            ChecklistsNumber.SetBinding(Label.TextProperty,
                nameof(ChecklistsMajorPanelViewModel.ChecklistsCount));

            // Uses the same IsBusy value as the loading indicator, but passed through
            // InverseBooleanConverter instead of bound directly.
            ChecklistsNumber.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy), BindingMode.OneWay, new InverseBooleanConverter());

            ChecklistsColourFrame.SetBinding(BoxView.ColorProperty,
                nameof(ChecklistsMajorPanelViewModel.MainColour));

            InProgressNumber.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.NumberColour));

            InProgressNumber.SetBinding(Label.TextProperty,
                nameof(ChecklistsMajorPanelViewModel.InProgressCount));

            InProgressNumber.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy), BindingMode.OneWay, new InverseBooleanConverter());

            InProgressColourFrame.SetBinding(BoxView.ColorProperty,
                nameof(ChecklistsMajorPanelViewModel.MainColour));

            // Visibility of the whole follow-up panel comes from its own flag, separate from the
            // IsBusy binding on the number inside it.
            FollowupPanel.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.FollowupAllTypesVisible));

            FollowupNumber.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.NumberColour));

            FollowupNumber.SetBinding(Label.TextProperty,
                nameof(ChecklistsMajorPanelViewModel.FollowupAllTypesCount));

            FollowupNumber.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy), BindingMode.OneWay, new InverseBooleanConverter());

            FollowupColourFrame.SetBinding(BoxView.ColorProperty,
                nameof(ChecklistsMajorPanelViewModel.MainColour));

            // Like the follow-up panel, this panel's visibility has its own flag, apart from the
            // busy state.
            FinishedNotSentPanel.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.FinishedNotSentVisible));

            FinishedNotSentNumber.SetBinding(Label.TextColorProperty,
                nameof(ChecklistsMajorPanelViewModel.NumberColour));

            FinishedNotSentNumber.SetBinding(Label.TextProperty,
                nameof(ChecklistsMajorPanelViewModel.FinishedNotSentCount));

            FinishedNotSentNumber.SetBinding(VisualElement.IsVisibleProperty,
                nameof(ChecklistsMajorPanelViewModel.IsBusy), BindingMode.OneWay, new InverseBooleanConverter());

            // The finished-not-sent frame is bound to MainColour, as are the other frames.
            FinishedNotSentColourFrame.SetBinding(BoxView.ColorProperty,
                nameof(ChecklistsMajorPanelViewModel.MainColour));
        }
    }
}
