/*
 * A StackLayout whose ItemTapped event fires only when TriggerItemTapped is called. That method
 * passes the caller's args on unchanged, with this view as sender.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MySubItemView : StackLayout
    {
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public MySubItemView()
        {
            InitializeComponent();
        }

        public void TriggerItemTapped(ItemTappedEventArgs args)
        {
            ItemTapped?.Invoke(this, args);
        }
    }
}
