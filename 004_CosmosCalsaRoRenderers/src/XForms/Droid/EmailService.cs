using System;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// Hands the mail to the phone's mail app through a mailto: address with the recipients,
    /// subject, body and the file to attach.
    /// </summary>
    public class EmailService : IEmailService
    {
        // The phone opens mailto: addresses itself, so there is always an app to send with.
        public bool CanSendEmail() => true;

        public void ComposeAndSendEmail(string subject, string[] toAddresses, string bodyContent, string attechmentPath)
        {
            var mailto = $"mailto:{string.Join(",", toAddresses)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(bodyContent)}";
            if (attechmentPath != null)
                mailto += "&attachment=" + Uri.EscapeDataString(attechmentPath);
            Device.OpenUri(new Uri(mailto));
        }
    }
}
