/*
 * Builds the checklist page in code: a loading indicator, a no-checklists panel that switches
 * between online and offline content, and a panel list, all bound to view model properties by
 * name. Tapping a device item clears the list selection.
 */
#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void

using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XFShapeView;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Api.Models;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, WrapInNavigationPage = true, Position = MasterDetailPosition.Detail, NoHistory = true)]
    public partial class CentralPage : MvxContentPage<CentralViewModel>
    {
        /// <summary>
        /// Set by InitializeComponent; ItemTapped reads the sender instead of this field.
        /// </summary>
        private ListView panelsList;

        private void InitializeComponent()
        {
            var inverseConverter = new InverseBooleanConverter();

            var circleStyle = new Style(typeof(ShapeView));
            circleStyle.Setters.Add(new Setter { Property = Xamarin.Forms.VisualElement.HeightRequestProperty, Value = 40d });
            circleStyle.Setters.Add(new Setter { Property = Xamarin.Forms.VisualElement.WidthRequestProperty, Value = 40d });
            circleStyle.Setters.Add(new Setter { Property = ShapeView.BorderColorProperty, Value = new Color(0, 0, 0, 0) });
            circleStyle.Setters.Add(new Setter { Property = ShapeView.BorderWidthProperty, Value = 1f });

            Resources = new ResourceDictionary
            {
                { "cnvNonZero", new TrueIfNonZeroConverter() },
                { "cnvNullVis", new NullVisibilityConverter() },
                { "cnvInverse", inverseConverter },
                { "circleStyle", circleStyle }
            };

            var pageBackground = (Color)Application.Current.Resources["pageBackgroundLight"];
            var mediumFont = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            BackgroundColor = pageBackground;
            this.SetBinding(Page.TitleProperty, "Title");

            var refreshItem = new ToolbarItem
            {
                Text = Translate("Checklists_Refresh"),
                Icon = "ic_refresh_white_24dp.png"
            };
            refreshItem.SetBinding(MenuItem.CommandProperty, "RefreshCommand");
            ToolbarItems.Add(refreshItem);

            var rootLayout = new StackLayout();
            rootLayout.SetBinding(Xamarin.Forms.PlatformConfiguration.iOSSpecific.VisualElement.BlurEffectProperty, "BlurEffect");

            // Initial loading indicator
            var loadingLayout = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            loadingLayout.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "InitialLoading");
            loadingLayout.Children.Add(new ActivityIndicator { IsRunning = true });
            var loadingLabel = new Label { FontSize = mediumFont, Margin = new Thickness(6) };
            loadingLabel.SetBinding(Label.TextProperty, "LoadingMessage");
            loadingLayout.Children.Add(loadingLabel);
            rootLayout.Children.Add(loadingLayout);

            // Shown when there are no checklists
            var noChecklistsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            noChecklistsLayout.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "NoChecklists");

            var onlineLayout = new StackLayout();
            onlineLayout.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "OfflineMode", converter: inverseConverter);
            var onlineBusyIndicator = new ActivityIndicator();
            onlineBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            onlineBusyIndicator.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "OfflineMode", converter: inverseConverter);
            onlineLayout.Children.Add(onlineBusyIndicator);
            var noneFoundLabel = new Label
            {
                Text = Translate("Checklists_NoneFound"),
                FontSize = mediumFont,
                Margin = new Thickness(6)
            };
            noneFoundLabel.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "OfflineMode", converter: inverseConverter);
            onlineLayout.Children.Add(noneFoundLabel);
            noChecklistsLayout.Children.Add(onlineLayout);

            var offlineLayout = new StackLayout();
            offlineLayout.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "OfflineMode");
            var offlineImage = new TintedImage();
            offlineImage.SetValue(TintedImage.TintColorProperty, Color.Black);
            offlineImage.SetValue(Image.SourceProperty, ImageSource.FromFile("if_offline_warning.png"));
            offlineImage.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "IsBusy", converter: inverseConverter);
            offlineLayout.Children.Add(offlineImage);
            var offlineBusyIndicator = new ActivityIndicator { IsRunning = true };
            offlineBusyIndicator.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "IsBusy");
            offlineLayout.Children.Add(offlineBusyIndicator);
            offlineLayout.Children.Add(new Label
            {
                Text = Translate("Checklists_OfflineMode"),
                FontSize = mediumFont,
                Margin = new Thickness(6)
            });
            var refreshButton = new Button { Text = Translate("Checklists_Refresh") };
            refreshButton.SetBinding(Button.CommandProperty, "RefreshCommand");
            offlineLayout.Children.Add(refreshButton);
            noChecklistsLayout.Children.Add(offlineLayout);
            rootLayout.Children.Add(noChecklistsLayout);

            // Checklist panels
            panelsList = new ListView
            {
                StyleId = "panelsList",
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false,
                SeparatorColor = Color.Transparent,
                BackgroundColor = pageBackground
            };
            panelsList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Items");
            panelsList.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "ShowListPanels");
            panelsList.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
            panelsList.ItemTapped += ItemTapped;
            var panelTemplate = new PanelsListTemplate { root = this };
            panelsList.ItemTemplate = new DataTemplate(panelTemplate.LoadDataTemplate);
            rootLayout.Children.Add(panelsList);

            Content = rootLayout;
        }

        private static string Translate(string key)
        {
            // Resolves the key through the translation markup extension with no service provider.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }
    }


    public partial class CentralPage : MvxContentPage<CentralViewModel>
    {
        public CentralPage()
        {
            InitializeComponent();
        }

        public void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Selection is cleared only for DeviceModel items.
            var device = (e.Item as DeviceModel);
            if (device != null && sender != null && sender is ListView)
            {
                ((ListView)sender).SelectedItem = null;
            }
        }
    }
}
#pragma warning restore RECS0165 // Asynchronous methods should return a Task instead of void
