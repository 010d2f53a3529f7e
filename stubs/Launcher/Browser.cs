// Stand-in for the phone's web view engine behind Xamarin.Forms' WebView: it loads the page of a
// WebView's address over HTTP (keeping cookies in Android's CookieManager), tells the WebView of
// each page it goes to as Forms' renderer does (Navigating, which the app may cancel, then
// Navigated), follows redirects, and shows the page as text: its words, its form's fields (which
// `type` fills in) and its buttons (which `tap` submits the form with).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Launcher
{
    public class Browser
    {
        static readonly ConditionalWeakTable<WebView, Browser> Browsers = new ConditionalWeakTable<WebView, Browser>();
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = Android.Webkit.CookieManager.Instance.Cookies
        });

        readonly WebView _view;
        readonly Dictionary<string, string> _form = new Dictionary<string, string>();
        string _requested, _url, _html = "", _action;
        (string Url, HttpContent Post)? _next;

        Browser(WebView view)
        {
            _view = view;
        }

        public static Browser For(WebView view) => Browsers.GetValue(view, v => new Browser(v));

        /// <summary>
        /// Goes to the WebView's address when it is new, or where a submitted form goes; true when
        /// it went anywhere. The launcher calls it, off the main thread, as the engine works.
        /// </summary>
        public bool Load()
        {
            var source = (_view.Source as UrlWebViewSource)?.Url;
            if (source != null && source != _requested)
                (_requested, _next) = (source, (source, null));
            if (_next == null)
                return false;
            var (url, post) = _next.Value;
            _next = null;
            Go(url, post);
            return true;
        }

        void Go(string url, HttpContent post)
        {
            for (var redirects = 0; redirects < 10; redirects++)
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, _view.Source, url);
                Phone.Post(() => _view.SendNavigating(navigating));
                if (navigating.Cancel)
                    return;
                var result = WebNavigationResult.Success;
                try
                {
                    using var response = Http.Send(new HttpRequestMessage(post == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = post });
                    if (response.Headers.Location != null)
                    {
                        url = new Uri(new Uri(url), response.Headers.Location).ToString();
                        post = null;
                        continue;
                    }
                    (_url, _html) = (url, response.Content.ReadAsStringAsync().Result);
                    _form.Clear();
                    foreach (Match input in Regex.Matches(_html, "<input[^>]*>"))
                        _form[Attribute(input.Value, "name") ?? ""] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
                    _action = Attribute(Regex.Match(_html, "<form[^>]*>").Value, "action");
                }
                catch (HttpRequestException)
                {
                    (_url, _html, result) = (url, "<p>(the page could not be loaded)</p>", WebNavigationResult.Failure);
                }
                Phone.Post(() => _view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, _view.Source, url, result)));
                return;
            }
        }

        /// <summary>The page's words, fields and buttons, in the page's order.</summary>
        public IEnumerable<Shown> Show()
        {
            var line = "";
            string label = null;
            foreach (Match token in Regex.Matches(Regex.Replace(_html, "(?s)<head.*?</head>", ""), "(?s)<button[^>]*>(.*?)</button>|<[^>]+>|[^<]+"))
            {
                var tag = token.Value.StartsWith("<") ? Regex.Match(token.Value, "^</?(\\w+)").Groups[1].Value.ToLowerInvariant() : null;
                if (tag == null)
                {
                    line += WebUtility.HtmlDecode(token.Value);
                    continue;
                }
                if (!Regex.IsMatch(tag, "^(input|button|h\\d|p|div|pre|label|form|br|li|tr|body)$"))
                    continue;
                if (line.Trim().Length > 0)
                    yield return new Shown { Line = label = line.Trim(), Texts = new[] { line.Trim() } };
                line = "";
                var name = Attribute(token.Value, "name");
                var type = Attribute(token.Value, "type");
                if (tag == "button" || type == "submit")
                {
                    var text = tag == "button" ? WebUtility.HtmlDecode(Regex.Replace(token.Groups[1].Value, "<[^>]+>", "")).Trim() : Attribute(token.Value, "value");
                    yield return new Shown { Line = $"[ {text} ]", Texts = new[] { text }, Tap = Submit };
                }
                else if (tag == "input" && type != "hidden" && name != null)
                {
                    var value = _form[name];
                    yield return new Shown
                    {
                        Line = $"<{label ?? name}: {(type == "password" ? new string('*', value.Length) : value)}>",
                        Names = new[] { name, label }.Where(n => n != null).ToArray(),
                        Type = text => _form[name] = text
                    };
                }
            }
        }

        void Submit() => _next = (new Uri(new Uri(_url), _action ?? _url).ToString(), new FormUrlEncodedContent(_form));

        static string Attribute(string tag, string name)
        {
            var m = Regex.Match(tag, $"\\s{name}\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
