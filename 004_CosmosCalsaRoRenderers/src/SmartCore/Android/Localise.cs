using System;
using System.Globalization;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Java.Util;

namespace Cosmos.CalsaRo.Renderers.SmartCore.Android
{
    /// <summary>
    /// Maps the Android default locale to a .NET CultureInfo, trying the full tag, then the
    /// language part, then English, so the result is never null.
    /// </summary>
    public class Localise : ILocalise
    {
        public void SetLocale(CultureInfo ci)
        {
            // Both the formatting culture and the resource-lookup culture are set, so numbers and
            // translated strings follow the same locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }
        // Get the current culture info from the platform locale
        public CultureInfo GetCurrentCultureInfo()
        {
            string netLanguage = "en";
            Locale androidLocale = Locale.Default;
            // Android reports locales as "en_US" while .NET expects "en-US", so underscores become
            // hyphens before the lookup.
            netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));
            

            System.Globalization.CultureInfo ci = null;
            try
            {
                ci = new System.Globalization.CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException)
            {
                // Android locale not valid .NET culture (eg. "en-ES" : English in Spain)
                // fallback to first characters, in this case "en"

                try
                {
                    // Reached when the full tag is rejected, e.g. "en-ES" falls back to "en"; a
                    // rejected language part drops to English below.
                    ci = new System.Globalization.CultureInfo(ToDotnetFallbackLanguage(new PlatformCulture(netLanguage)));
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    // Android language not valid .NET culture, falling back to English
                    ci = new System.Globalization.CultureInfo("en");
                }
            }
            return ci;
        }

        // ref: https://docs.microsoft.com/en-us/xamarin/android/internationalization/cultures-and-languages/
        string AndroidToDotnetLanguage(string androidLanguage)
        {
            // Tags without a case here pass through unchanged and rely on the CultureInfo
            // fallbacks in the caller.
            var netLanguage = androidLanguage;
            //certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET
                    netLanguage = "id-ID"; // correct code for .NET
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }
            return netLanguage;

        }
        /// <summary>
        /// Returns only the language part of the tag, except "gsw", which maps to a full tag.
        /// </summary>
        private string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            //Need to convert the platform cultuer to .NET and
            //  retrun only the language part as fallback (ex: en-US should return en)
            var netLanguage = platCulture.LanguageCode;
            //certain languages need to be converted to CultureInfo equivalent
            switch (platCulture.LanguageCode)
            {
                case "gsw": netLanguage = "de-CH"; break;  // equivalent to German (Switzerland) for this app
            }
            return netLanguage; ;
        }
    }
}
