/*
 * XAML markup extension that looks up Text in AppResource and returns the translation, or Text
 * itself when no entry exists, or an empty string when Text is unset.
 */
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using MvvmCross;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        private readonly CultureInfo ci;
        const string ResourceId = "Cosmos.CalsaRo.Renderers.XForms.Resources.Resx.AppResource";

        public TranslateExtension()
        {
            // Only on iOS and Android is the culture read from ILocalise; elsewhere, or if that
            // fails, ci stays null and ResourceManager uses the current UI culture.
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
            {
                try
                {
                    ci = Mvx.IoCProvider.Resolve<ILocalise>().GetCurrentCultureInfo();
                }
                catch(Exception) { }
            }
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";

            string translation = AppResource.ResourceManager.GetString(Text, ci);

            if (translation == null)
                translation = Text;

            return translation;
        }
    }
}
