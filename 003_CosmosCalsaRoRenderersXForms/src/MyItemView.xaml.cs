/*
 * A collapsible header that, when expanded, shows one child view per item in ItemsSource, each
 * built from ChildItemTemplate, with the item count and Title shown in labels. Tapping the header
 * toggles OpenPanel and ClosePanel, and _isExpanded tracks which one ran last. Each child gets a
 * tap recognizer bound to the shared SubItemTappedCommand, with a TapTuple as its parameter. That
 * command reports the tapped item's model first to the AccordionView found in OnParentSet and then
 * through ItemTapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Pairs a sub-item's data object with the view created for it, for use as a tap command
    /// parameter; SubItemTappedCommand reads only Model.
    /// </summary>
    public class TapTuple
    {
        private readonly object _model;
        private readonly View _view;

        public View View
        {
            get
            {
                return _view;
            }
        }

        public object Model
        { 
            get
            {
                return _model;
            }
        }

        public TapTuple(object model, View view)
        {
            _model = model;
            _view = view;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyItemView : ContentView
    {
        /// <summary>
        /// Starts false, so the first header tap opens the panel.
        /// </summary>
        bool _isExpanded;
        AccordionView _accordion;

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // The grandparent is taken as the accordion; when the view is detached, Parent?.Parent
            // gives null and _accordion becomes null.
            _accordion = (AccordionView)Parent?.Parent;
        }

        /// <summary>
        /// These are swapped into the disclosure icon: right when closed, down when open.
        /// </summary>
        ImageSource _arrowRight = ImageSource.FromFile("ic_keyboard_arrow_right_white_24dp.png");
        ImageSource _arrowDown = ImageSource.FromFile("ic_keyboard_arrow_down_white_24dp.png");

        /// <summary>
        /// One instance is shared by every child's tap recognizer; its parameter identifies the
        /// tapped item.
        /// </summary>
        public readonly Command SubItemTappedCommand;

        public MyItemView()
        {
            InitializeComponent();

            header.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (_isExpanded)
                        ClosePanel();
                    else
                        OpenPanel();
                })
            });

            SubItemTappedCommand = new Command<object>(delegate (object item)
            {
                // Parameters that are not TapTuple are ignored.
                if (item is TapTuple ele) 
                {
                    // The accordion is notified before this view's own subscribers; both receive a
                    // null group and the tapped model.
                    _accordion.InvokeSubItemTapped(new ItemTappedEventArgs(null, ele.Model));
                    ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, ele.Model));
                }
            });
        }

        public void OpenPanel()
        {
            disclosureIcon.Source = _arrowDown;
            content.IsVisible = true;

            // Each child is assumed to be 56.5 units tall, so 4 children give a target height of
            // 226.
            var height = content.Children.Count * 56.5;

            // Animates HeightRequest from 0 up to the target, updating every 16 ms over 250 ms
            // with CubicIn easing.
            content.Animate("OpenPanel", o => content.HeightRequest = o, 0, height, 16, 250, Easing.CubicIn);

            _isExpanded = true;
        }

        public void ClosePanel()
        {
            disclosureIcon.Source = _arrowRight;
            // Collapses at once with no animation, leaving the height at 0 so the next open grows
            // from zero.
            content.HeightRequest = 0;
            content.IsVisible = false;
            _isExpanded = false;
        }

        public static readonly BindableProperty ChildItemTemplateProperty = BindableProperty.Create(
            nameof(ChildItemTemplate), typeof(DataTemplate), typeof(MyItemView));

        public DataTemplate ChildItemTemplate
        {
            get
            {
                return (DataTemplate)GetValue(ChildItemTemplateProperty);
            }
            set
            {
                SetValue(ChildItemTemplateProperty, value);
            }
        }

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IList), typeof(MyItemView), propertyChanged: PopulateList);

        public IList ItemsSource
        {
            get
            {
                return (IList)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        private static void PopulateList(BindableObject bindable, object oldValue, object newValue)
        {
            // This is a reference comparison, so only reassigning the same list instance is
            // skipped.
            if (oldValue == newValue)
                return;

            ((MyItemView)bindable).PopulateList();
        }

        void PopulateList()
        {
            // Rebuilds from scratch, so children made for the old list are dropped. An open
            // panel's height is not recomputed here; it is only set again by the next OpenPanel.
            content.Children.Clear();

            if (ItemsSource == null)
            {
                count.Text = "0";
                return;
            }

            foreach (var item in ItemsSource)
            {
                // ChildItemTemplate must be set before a non-empty ItemsSource arrives, because
                // every item needs a view created from it.
                var child = (View)ChildItemTemplate.CreateContent();
                child.BindingContext = item;

                content.Children.Add(child);

                var tapGestureRecognizer = new TapGestureRecognizer
                {
                    Command = SubItemTappedCommand,
                    CommandParameter = new TapTuple(item, child)
                };

                child.GestureRecognizers.Add(tapGestureRecognizer);
            }

            count.Text = ItemsSource.Count.ToString();
        }

        public static readonly BindableProperty TitleProperty = BindableProperty.Create(
            nameof(Title), typeof(string), typeof(MyItemView), propertyChanged: ChangeTitle);

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        private static void ChangeTitle(BindableObject bindable, object oldValue, object newValue)
        {
            if (oldValue == newValue)
                return;

            ((MyItemView)bindable).ChangeTitle();
        }

        void ChangeTitle()
        {
            title.Text = Title;
        }
    }
}
