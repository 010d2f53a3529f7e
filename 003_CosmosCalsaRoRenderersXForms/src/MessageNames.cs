namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Message names sent through Xamarin.Forms' MessagingCenter.
    /// </summary>
    public static class MessageNames
    {
        public const string WebAuthResultMessage = "WebAuthResultMessage";
    }
}
