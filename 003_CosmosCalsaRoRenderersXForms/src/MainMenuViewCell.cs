/*
 * Builds a horizontal menu row that binds Name and ItemCount from the row's binding context and
 * pads the row per platform.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class MainMenuViewCell : ViewCellEx
	{
		public MainMenuViewCell()
		{
			var txtMenuItem = new Label
			{
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};

			// EndAndExpand takes the leftover width, so the counter sits at the row's right edge.
			var txtCounterLabel = new Label
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};

			txtMenuItem.SetBinding(Label.TextProperty, "Name");
			txtCounterLabel.SetBinding(Label.TextProperty, "ItemCount");
			// The counter's visibility uses the same ItemCount value, passed through
			// TrueIfNonZeroConverter.
			txtCounterLabel.SetBinding(Label.IsVisibleProperty, "ItemCount", converter: new TrueIfNonZeroConverter());


            // The base class must already have set View to a StackLayout; otherwise layout is null
            // and the next line throws.
            var layout = View as StackLayout;
            layout.Orientation = StackOrientation.Horizontal;

            if (Device.RuntimePlatform == "Android")
                layout.Padding = new Thickness(16, 10, 10, 10);
            else if (Device.RuntimePlatform == "iOS")
            {
                layout.Padding = new Thickness(16, 10, 16, 10);
                View.BackgroundColor = Color.White;
            }
            else
                layout.Padding = new Thickness(10, 10, 10, 10);

            // The order of adding sets the left-to-right order of the children.
            layout.Children.Add(txtMenuItem);
			layout.Children.Add(txtCounterLabel);

		}
	}
}
