/*
 * Gives toolbar items a bindable IsVisible, which works by adding the item to or removing it from
 * its parent ContentPage's ToolbarItems.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class ToolbarItemEx : ToolbarItem
    {
		public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(
			propertyName: "IsVisible",
			returnType: typeof(bool),
			declaringType: typeof(ToolbarItemEx),
			defaultValue: true,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: OnIsVisibleChanged);

		public bool IsVisible
		{
			get => (bool)GetValue(IsVisibleProperty);
			set => SetValue(IsVisibleProperty, value);
		}

		public ContentPage ParentPage
		{
			get => this.Parent as ContentPage;
		}


		static void OnIsVisibleChanged(BindableObject bindable, object oldvalue, object newvalue)
		{
			var item = bindable as ToolbarItemEx;
			var newVisible = (bool)newvalue;

			// Without a ContentPage parent, the change is not applied to any list.
			if (item.ParentPage == null)
				return;

			var items = item.ParentPage.ToolbarItems;
			Device.BeginInvokeOnMainThread(() =>
			{
				// The Contains checks keep the item from being added twice or removed when it is
				// absent. The update runs on the main thread.
				if (newVisible && !items.Contains(item))
				{
					items.Add(item);
				}
				else if (!newVisible && items.Contains(item))
				{
					items.Remove(item);
				}
			});
		}
	}
}
