/*
 * Declares the platform-side services the shared code calls through: HTTP setup data, cookie and
 * session reset, logging, email, URL opening, translation, a progress overlay, and the two
 * Bluetooth probe managers with their reading delegates. The types sit in two namespaces. The
 * translator, delegates and probe managers go in the parent namespace beside the probe event
 * types.
 */
using System;

namespace Cosmos.CalsaRo.Renderers.SmartCore.Interfaces
{
    public interface IApiClientHelper
    {
        string UsersDeviceLanguageCode { get; }
        string UserAgent { get; }
        /// <summary>
        /// Supplies the message handler for building an HttpClient, together with the device
        /// language code and user agent string.
        /// </summary>
        System.Net.Http.HttpMessageHandler CreateHttpClientMessageHandler();
    }

    public interface ICookieHelper
    {
		void ClearAllCookies();
        /// <summary>
        /// Session reset is offered both as an awaitable task and as a blocking call.
        /// </summary>
        System.Threading.Tasks.Task ResetSessionAsync();
        void ResetSession();
    }

	public interface ILogger
	{
		void Debug(string s);
		void Error(string s);
		void Warning(string s);
		void Information(string s);
	}

	public interface IEmailService
	{
		/// <summary>
		/// The availability check and the send call are separate members, so a caller can test
		/// availability before composing.
		/// </summary>
		bool CanSendEmail();
		void ComposeAndSendEmail(string subject,
		                                                  string[] toAddresses,
		                                                  string bodyContent,
		                                                  string attechmentPath);
	}

	public interface IUrlOpenerService
	{
		void OpenUrl(string url, bool preferInAppBrowser);
	}
}

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
	public interface ITranslator
	{
		string Translate(string s);
	}

    /// <summary>
    /// Both oil delegates take OilQualityProbeReadingEventArgs, so a button press and a reading
    /// arrive in the same shape.
    /// </summary>
    public delegate void OilQualityProbeButtonPressedEventHandler(OilQualityProbeReadingEventArgs args);

    public delegate void OilQualityReadingObtainedEventHandler(OilQualityProbeReadingEventArgs args);

    /// <summary>
    /// Matches ITemperatureProbeManager member for member with three differences: it adds an oil
    /// reading event, names its temperature event OnTemperatureReadingObtained, and uses the oil
    /// delegate for button presses.
    /// </summary>
    public interface IOilQualityProbeManager
    {
        event OilQualityReadingObtainedEventHandler OnOilQualityReadingObtained;
        event TemperatureReadingObtainedEventHandler OnTemperatureReadingObtained;
        event OilQualityProbeButtonPressedEventHandler OnProbeButtonPressed;
		event ProbeConnectedEventHandler OnProbeConnected;
		event ProbeDisconnectedEventHandler OnProbeDisconnected;
		event ProbeLostEventHandler OnProbeLost;
		event ProbeManagerStatusEventHandler OnStatusChange;
        void Connect();
        System.Threading.Tasks.Task ConnectAsync();
        void Disconnect();
        System.Threading.Tasks.Task DisconnectAsync();
        System.Threading.Tasks.Task SoftDisconnectAync();
        bool IsConnected();
        /// <summary>
        /// Nullable, unlike ProbeDeviceInfo.BatteryLevel, so an unknown level can be reported as
        /// null.
        /// </summary>
        int? BatteryLevel { get; }
        bool IsReady { get; }
        ProbeDeviceInfo GetConnectedDeviceInfo();
        void AppDidCapture();
    }

    public interface ITemperatureProbeManager
	{
		event TemperatureReadingObtainedEventHandler OnReadingObtained;
		event TemperatureProbeButtonPressedEventHandler OnProbeButtonPressed;
		event ProbeConnectedEventHandler OnProbeConnected;
		event ProbeDisconnectedEventHandler OnProbeDisconnected;
		event ProbeLostEventHandler OnProbeLost;
		event ProbeManagerStatusEventHandler OnStatusChange;
        void Connect();
        System.Threading.Tasks.Task ConnectAsync();
        void Disconnect();
        System.Threading.Tasks.Task DisconnectAsync();
        System.Threading.Tasks.Task SoftDisconnectAync();
        bool IsConnected();
		int? BatteryLevel { get; }
        bool IsReady { get; }
        ProbeDeviceInfo GetConnectedDeviceInfo();
        void AppDidCapture();
	}
}

namespace Cosmos.CalsaRo.Renderers.SmartCore.Interfaces
{
	public interface IHud
	{
		void Show(string message);
		/// <summary>
		/// Takes an action to run when the timeout elapses, in addition to the message.
		/// </summary>
		void ShowWithTimeout(string message, TimeSpan timeout, Action timeoutAction);
		void Dismiss();
		void SetStatus(string statusMessage);
	}
}
