/*
 * Builds, in code, the list cell for the checklists summary panel: a framed card with a title row
 * holding an offline icon and a busy spinner, a separator, and a four-column grid of circled
 * counts with captions. LoadDataTemplate creates the cell and its name scope, then calls
 * AddCountColumn once for each column. AddCountColumn uses FindResource to fetch a style and a
 * converter, looking first in the page's resources and then in the application's. Bindings without
 * a source resolve against each row's item, while the tap command and the offline flag are read
 * through the BindingContext of panelsList.
 */
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using XFShapeView;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.Views;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages {
	public partial class CentralPage : MvxContentPage<CentralViewModel> {

        //MaterialFrame Checklists panel
        object LoadDataTemplate()
        {
            // The ViewCell is the root that gets returned, and it gets its own NameScope so that
            // the name registered below resolves within each cell.
            var result = new ViewCell();
            var root = new NameScope();
            NameScope.SetNameScope(result, root);
            result.StyleId = "none";

            // The shadow is switched on only when running on iOS or Android, so other platforms
            // get a flat frame.
            var frame = new MaterialFrame
            {
                Margin = new Thickness(8, 8, 8, 4),
                CornerRadius = 4f,
                Padding = new Thickness(0, 10, 0, 10),
                HasShadow = Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android
            };
            // The border and the background share BackColour, so the border blends into the card
            // instead of outlining it.
            frame.SetBinding(Frame.BorderColorProperty, "BackColour");
            frame.SetBinding(VisualElement.BackgroundColorProperty, "BackColour");

            var stackLayout1 = new StackLayout { Orientation = StackOrientation.Vertical };
            var tapGestureRecognizer = new TapGestureRecognizer();
            // The command is taken from the BindingContext of panelsList, not from the row item,
            // so every cell calls the same command.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ChecklistsMajorCategoryCommand", source: panelsList));
            // The path "." passes the whole row item as the parameter, which tells the command
            // which panel was tapped.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            stackLayout1.GestureRecognizers.Add(tapGestureRecognizer);

            var titleStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            titleStack.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(8, 0, 6, 6));
            titleStack.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
            var lblTitle = new Label();
            lblTitle.SetBinding(Label.TextProperty, "Title");
            lblTitle.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
            lblTitle.SetBinding(Label.TextColorProperty, "MainColour");
            lblTitle.SetValue(Label.FontSizeProperty, 22d);
            lblTitle.SetValue(Label.VerticalTextAlignmentProperty, TextAlignment.End);
            titleStack.Children.Add(lblTitle);

            var img = new TintedImage();
            img.SetValue(TintedImage.TintColorProperty, Color.Black);
            img.SetValue(Image.SourceProperty, ImageSource.FromFile("if_offline_warning.png"));
            img.SetValue(View.HorizontalOptionsProperty, LayoutOptions.EndAndExpand);
            img.SetValue(VisualElement.HeightRequestProperty, 30d);
            img.SetValue(View.MarginProperty, new Thickness(0, 0, 3, 0));
            // Visibility follows OfflineMode on the BindingContext of panelsList, so every cell
            // shows or hides the icon together.
            img.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.OfflineMode", source: panelsList));
            titleStack.Children.Add(img);

            var busyIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 26,
                Margin = new Thickness(0, 0, 3, 0)
            };
            // The spinner is shown and animated only while the item's IsBusy is true.
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            titleStack.Children.Add(busyIndicator);
            stackLayout1.Children.Add(titleStack);

            var separator = new BoxView
            {
                BackgroundColor = Color.LightGray,
                HeightRequest = 1,
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            stackLayout1.Children.Add(separator);

            // Four star columns share the width equally, one for each AddCountColumn call below.
            var grid = new Grid { Padding = new Thickness(8, 6) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Only the first column's count label is registered by name, and its StyleId is
            // assigned only if still null.
            var lblChecklistsCount = AddCountColumn(grid, 0, "ChecklistsCount", "Checklists_Available", null, true);
            ((INameScope)root).RegisterName("lblChecklistsCount", lblChecklistsCount);
            if (lblChecklistsCount.StyleId == null)
                lblChecklistsCount.StyleId = "lblChecklistsCount";
            AddCountColumn(grid, 1, "InProgressCount", "Checklists_InProgress", null, true);
            // The last two columns bind their visibility to item flags, and the unsent caption is
            // left uncentred.
            AddCountColumn(grid, 2, "FollowupAllTypesCount", "Checklists_ActionRequired", "FollowupAllTypesVisible", true);
            AddCountColumn(grid, 3, "FinishedNotSentCount", "Checklists_Unsent", "FinishedNotSentVisible", false);
            stackLayout1.Children.Add(grid);

            frame.Content = stackLayout1;
            result.View = frame;
            return result;
        }

        /// <summary>
        /// Returns the count label, not the column stack, so callers can register or adjust it.
        /// </summary>
        Label AddCountColumn(Grid grid, int column, string countPath, string captionKey, string visiblePath, bool centerCaption)
        {
            var columnStack = new StackLayout();
            Grid.SetRow(columnStack, 0);
            Grid.SetColumn(columnStack, column);
            // A null visiblePath leaves the column always visible.
            if (visiblePath != null)
                columnStack.SetBinding(VisualElement.IsVisibleProperty, visiblePath);

            var shape = new ShapeView();
            shape.SetValue(ShapeView.ShapeTypeProperty, ShapeType.Circle);
            // If "circleStyle" is found in neither resource dictionary, FindResource returns null
            // and the shape gets no style.
            shape.Style = (Style)FindResource("circleStyle");

            var countLabel = new Label
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            countLabel.SetBinding(Label.TextColorProperty, "NumberColour");
            countLabel.SetBinding(Label.TextProperty, countPath);
            // Count visibility is bound to IsBusy through the converter stored under "cnvInverse",
            // alongside the spinner in the title row.
            countLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", converter: (IValueConverter)FindResource("cnvInverse")));
            shape.Content = countLabel;
            columnStack.Children.Add(shape);

            // The caption text is set once when the cell is built and is not bound, so it does not
            // follow later changes.
            var caption = new Label
            {
                Text = Translate(captionKey),
                HorizontalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            caption.SetBinding(Label.TextColorProperty, "MainColour");
            if (centerCaption)
                caption.HorizontalTextAlignment = TextAlignment.Center;
            columnStack.Children.Add(caption);

            grid.Children.Add(columnStack);
            return countLabel;
        }

        /// <summary>
        /// Page resources are checked first, so a page entry overrides an application entry with
        /// the same key, and null comes back when neither dictionary has the key.
        /// </summary>
        object FindResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            // The null-conditional check covers the case where there is no current Application,
            // falling through to null.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
	}
}
