namespace Cosmos.CalsaRo.Renderers.SmartCore.Android
{
    /// <summary>
    /// A platform culture tag such as "en-GB" (or "en_GB" as Android writes it); the language part
    /// is what comes before the first separator, e.g. "en".
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; }
    }
}
