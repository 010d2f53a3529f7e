/*
 * Android renderer for Xamarin.Forms navigation pages that takes over the toolbar's navigation
 * button and recolors icons of ToolbarItemEx items. On window attachment and on later size
 * changes, it finds the first Toolbar child and any drawer of an enclosing MasterDetailPage. It
 * then installs a MenuClickListener on the navigation button, unless the toolbar already reports
 * click listeners. The listener opens the drawer on the root page, then lets the current page's
 * IBackHandler handle going back or pops the stack. Icon updates run after the base method and may
 * tint a reloaded icon.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.DrawerLayout.Widget;
using Cosmos.CalsaRo.Renderers.XForms.Pages;
using Cosmos.CalsaRo.Renderers.XForms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// This alters the behaviour of the back button for Forms pages
    /// Any page we want to override the back behaviour of must derive from IBackHandler
    /// </summary>
    public class FancyNavigationPageRenderer : NavigationPageRenderer
    {
        /// <summary>
        /// Shared by OnAttachedToWindow, which replaces it, and OnSizeChanged, which creates one
        /// only when none exists.
        /// </summary>
        private MenuClickListener _menuClickListener;

        public FancyNavigationPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // An old size of zero marks the first layout after creation, which OnAttachedToWindow
            // has already handled.
            if (oldh == 0 && oldw == 0)
                return;

            DrawerLayout drawerLayout;
            var toolbar = GetToolbar(out drawerLayout);

            if (toolbar?.HasOnClickListeners == true)
                return;

            // Reuses the listener made in OnAttachedToWindow, so the drawer captured then is kept.
            if (_menuClickListener == null)
                _menuClickListener = new MenuClickListener(Element, drawerLayout);

            toolbar?.SetNavigationOnClickListener(_menuClickListener);
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            DrawerLayout drawerLayout;
            var toolbar = GetToolbar(out drawerLayout);

            if (toolbar?.HasOnClickListeners == true)
                return;

            // Always builds a new listener so it captures the drawer found for this window
            // attachment.
            _menuClickListener = new MenuClickListener(Element, drawerLayout);

            // Clears any earlier navigation listener before installing this one.
            toolbar?.SetNavigationOnClickListener(null);
            toolbar?.SetNavigationOnClickListener(_menuClickListener);
        }

        /// <summary>
        /// Tries, in order, an app resource drawable, a resource bitmap, a decode of the file path,
        /// and finally the registered IImageSourceHandler, whose async load is waited on
        /// synchronously. Returns null when all of these fail.
        /// </summary>
        Drawable GetFormsDrawable(Context context, FileImageSource fileImageSource)
        {
            var filePath = fileImageSource.File;
            Drawable drawable = ResourceManager.GetDrawable(context, fileImageSource);

            if (drawable == null)
            {
                Bitmap bitmap = (ResourceManager.GetBitmap(context.Resources, filePath) ?? BitmapFactory.DecodeFile(filePath));
                if (bitmap == null)
                {
                    bitmap = Registrar.Registered.GetHandlerForObject<IImageSourceHandler>(fileImageSource)
                       .LoadImageAsync(fileImageSource, context).GetAwaiter().GetResult();
                }

                if (bitmap != null)
                    drawable = new BitmapDrawable(context.Resources, bitmap);
            }
            return drawable;
        }

        protected override void UpdateMenuItemIcon(Context context, IMenuItem menuItem, ToolbarItem toolBarItem)
        {
            base.UpdateMenuItemIcon(context, menuItem, toolBarItem); // Run the base method first. Will set color depending in Forms.

            // Only ToolbarItemEx items get their icon reloaded and possibly tinted; other items
            // keep what the base method set.
            if (toolBarItem is ToolbarItemEx)
            {
                var fileImageSource = toolBarItem.Icon;
                if (!string.IsNullOrEmpty(fileImageSource))
                {
                    using (var drawable = GetFormsDrawable(context, fileImageSource))
                    {
                        if (drawable != null)
                        {
                            // Disabled items skip the tint and get the drawable as loaded.
                            if (menuItem.IsEnabled)
                            {
                                ColorDrawable tintColorValue = null;
                                TypedValue typedValue = new TypedValue();

                                // Resolves the theme attribute with this numeric id to a resource
                                // and reads it as a ColorDrawable, whose color then tints the
                                // icon. If the attribute does not resolve, no tint is applied.
                                if (context.Theme.ResolveAttribute(2130968733, typedValue, true))
                                    tintColorValue = (ColorDrawable)context.GetDrawable(typedValue.ResourceId);

                                if (tintColorValue != null)
                                    drawable.Mutate().SetColorFilter(tintColorValue.Color, PorterDuff.Mode.SrcIn);// Set the resource tint color (Setting the color via menuItem.SetIcon(drawable) in Xamarin.Forms would cause problems with disabled icons)
                            }
                            menuItem.SetIcon(drawable);
                        }
                    }
                }
            } 
        }

        /// <param name="drawerLayout">*Can* be null</param>
        AndroidX.AppCompat.Widget.Toolbar GetToolbar(out DrawerLayout drawerLayout)
        {
            // Walks up to the nearest MasterDetailPage; if one exists without a renderer, both
            // results are null, and if none exists, drawerLayout is null but the toolbar is still
            // sought. The drawer is the MasterDetailPageRenderer itself when it is a DrawerLayout.
            // The toolbar is the first direct child that is an AndroidX Toolbar, or null.
            var parent = Element.Parent;
            MasterDetailPage masterDetailPage = null;
            MasterDetailPageRenderer masterDetailRenderer = null;
            while (parent != null)
            {
                // Look for a MasterDetailPage as there will be an open drawer when this is shown
                if (parent is MasterDetailPage)
                {
                    masterDetailPage = parent as MasterDetailPage;
                    break;
                }
                parent = parent.Parent;
            }

            if (masterDetailPage != null)
            {
                masterDetailRenderer = Platform.GetRenderer(masterDetailPage) as MasterDetailPageRenderer;
                if (masterDetailRenderer == null)
                {
                    drawerLayout = null;
                    return null;
                }
            }

            drawerLayout = masterDetailRenderer as DrawerLayout;

            AndroidX.AppCompat.Widget.Toolbar tb = null;
            for (var i = 0; i < ChildCount; i++)
            {
                tb = GetChildAt(i) as AndroidX.AppCompat.Widget.Toolbar;

                if (tb != null)
                    break;
            }

            return tb;
        }

        /// <summary>
        /// Sets a listener that is triggered when the toolbar menu icon is clicked
        /// </summary>
        class MenuClickListener : Java.Lang.Object, global::Android.Views.View.IOnClickListener
        {
            /// <summary>
            /// Page whose stack depth and current page decide what a click does.
            /// </summary>
            private readonly NavigationPage _navigationPage;
            /// <summary>
            /// Null when no drawer was found, in which case clicks never open one.
            /// </summary>
            private DrawerLayout _drawerlayout;

            public MenuClickListener(NavigationPage navigationPage, DrawerLayout drawerlayout)
            {
                _navigationPage = navigationPage;
                _drawerlayout = drawerlayout;
            }

            /// <summary>
            /// When a drawer exists and the stack holds at most one page, opens the left drawer
            /// first. Then GoingBack handles the click if the current page is an IBackHandler with
            /// EnableBackButtonOverride set; otherwise the page is popped.
            /// </summary>
            public void OnClick(global::Android.Views.View v)
            {
                if (_drawerlayout != null && _navigationPage.Navigation.NavigationStack.Count <= 1) // Show drawer on first page only
                    _drawerlayout.OpenDrawer((int)GravityFlags.Left);

                // hack out code to allow to run without an IBackHandler
                if (_navigationPage.CurrentPage is IBackHandler backHandler &&
                    backHandler.EnableBackButtonOverride)
                    backHandler.GoingBack();
                else
                    _navigationPage?.PopAsync();
            }
        }
    }
}
