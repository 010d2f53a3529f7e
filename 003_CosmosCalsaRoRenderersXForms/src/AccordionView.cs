/*
 * Shows a scrolling vertical stack with one child view for each entry of the bound ItemsSource
 * list. Each child is built from AccordionItemTemplate and gets its entry as binding context. When
 * the list raises collection-change notifications, the matching children are inserted, removed,
 * moved or replaced in place. A reset or a new list makes PopulateList rebuild every child. Item
 * views can re-raise sub-item taps through SubItemTapped.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class AccordionView : ScrollView
    {
        public DataTemplate Template { get; set; }

        public DataTemplate SubTemplate { get; set; }

        /// <summary>
        /// Holds the item views in the same order as ItemsSource, which the index-based updates
        /// rely on; spacing 1 leaves a one-unit gap between items.
        /// </summary>
        StackLayout _layout = new StackLayout { Spacing = 1 };

        public AccordionView()
        {
            var itemTemplate = new DataTemplate(typeof(DefaultAccordionTemplate));
            SubTemplate = itemTemplate;
            // Each view created from Template gets the shared default sub-template and a reference
            // back to this accordion.
            Template = new DataTemplate(() => new AccordionItemView(itemTemplate, this));

            // The stack is the scroll view's single content, so all item views scroll together.
            base.Content = _layout;

            // Binds the item view's title and items to Title and Checklists on its binding
            // context.
            Template.SetBinding(AccordionItemView.TitleProperty, "Title");
            Template.SetBinding(AccordionItemView.ItemsSourceProperty, "Checklists");
        }

        public static readonly BindableProperty AccordionItemTemplateProperty =
        BindableProperty.Create("AccordionItemTemplate", typeof(DataTemplate), typeof(AccordionView), default(DataTemplate), BindingMode.TwoWay);

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(IList), typeof(AccordionView), null, BindingMode.TwoWay, null, ItemsSourcePropertyChanged);

        /// <summary>
        /// Moves the change subscription from the old list to the new one, so only the current list
        /// drives incremental updates, then rebuilds when the reference differs.
        /// </summary>
        static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var ctrl = bindable as AccordionView;

            if (oldValue is INotifyCollectionChanged oldValueINotifyCollectionChanged)
            {
                oldValueINotifyCollectionChanged.CollectionChanged -= ctrl.ItemsSource_CollectionChanged;
            }

            if (newValue is INotifyCollectionChanged newValueINotifyCollectionChanged)
            {
                newValueINotifyCollectionChanged.CollectionChanged += ctrl.ItemsSource_CollectionChanged;
            }

            if (oldValue != newValue)
            {
                ctrl.PopulateList();
            }
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Snapshot of the current list, used by Move and Replace to look up the entry at its
            // new index.
            var ls = ItemsSource.Cast<object>().ToList();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Example: adding two items at NewStartingIndex 3 inserts their views at 3 and
                    // 4.
                    int i = e.NewStartingIndex;
                    foreach (object obj in e.NewItems)
                        _layout.Children.Insert(i++, GetItemView(obj));
                    break;

                case NotifyCollectionChangedAction.Move:
                    // Move discards the old view and builds a fresh one for the entry now at the
                    // new index.
                    object item = ls[e.NewStartingIndex];
                    _layout.Children.RemoveAt(e.OldStartingIndex);
                    _layout.Children.Insert(e.NewStartingIndex, GetItemView(item));
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // Later children shift down by one, matching the list.
                    _layout.Children.RemoveAt(e.OldStartingIndex);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    _layout.Children.RemoveAt(e.OldStartingIndex);
                    _layout.Children.Insert(e.NewStartingIndex, GetItemView(ls[e.NewStartingIndex]));
                    break;

                case NotifyCollectionChangedAction.Reset:
                    PopulateList();
                    break;
            }
        }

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
        public DataTemplate AccordionItemTemplate
        {
            get
            {
                return (DataTemplate)GetValue(AccordionItemTemplateProperty);
            }
            set
            {
                SetValue(AccordionItemTemplateProperty, value);
            }
        }



        public event EventHandler<ItemTappedEventArgs> SubItemTapped;
        /// <summary>
        /// Lets item views report sub-item taps through the accordion; it does nothing when there
        /// are no subscribers.
        /// </summary>
        public void InvokeSubItemTapped(ItemTappedEventArgs args)
        {
            SubItemTapped?.Invoke(this, args);
        }

        void PopulateList()
        {
            // Clearing first means a null list leaves an empty stack.
            _layout.Children.Clear();
            if (ItemsSource == null)
                return;
            foreach (object item in ItemsSource)
            {
                _layout.Children.Add(GetItemView(item));
            }
        }

        private MyItemView GetItemView(object item)
        {
            // Throws when the template's content is not a MyItemView.
            var content = AccordionItemTemplate.CreateContent() as MyItemView;

            if (content == null)
            {
                throw new Exception("Templated control must be a View or a ViewCell (AccordionItemTemplate)");
            }

            content.BindingContext = item;

            return content;
        }
    }
}
