/*
 * Splits the input at each tag the regex matches, turning the text between tags into spans that
 * use the bold and italic state left by the tags before it. Formatting tags adjust counters and
 * break tags add newline spans. AddSpan drops empty text and decodes entities.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Converters
{
    /// <summary>
    /// Turns simple HTML text into a FormattedString for a Label: b/strong and i/em give bold and
    /// italic spans, br and the end of p or div a line break, other tags are dropped and entities
    /// decoded. E.g. "Is it &lt;b&gt;cold&lt;/b&gt;?" gives "Is it ", bold "cold", "?".
    /// </summary>
    public class HtmlLabelConverter : IValueConverter
    {
        /// <summary>
        /// Group 1 captures an optional slash and group 2 the tag name; attributes are skipped, so
        /// "&lt;b class=x&gt;" counts as b.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<\s*(/?)\s*([a-zA-Z0-9]+)[^>]*>");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var html = value as string ?? string.Empty;
            var result = new FormattedString();
            // Counters are nesting depths, so in "<b><b>x</b>y</b>" the y stays bold.
            int bold = 0, italic = 0, position = 0;
            foreach (Match tag in Tag.Matches(html))
            {
                AddSpan(result, html.Substring(position, tag.Index - position), bold, italic);
                position = tag.Index + tag.Length;
                var closing = tag.Groups[1].Value == "/" ? -1 : 1;
                switch (tag.Groups[2].Value.ToLowerInvariant())
                {
                    case "b":
                    case "strong":
                        // The clamp stops a stray closing tag from going negative, so a later
                        // opening tag still applies.
                        bold = Math.Max(0, bold + closing);
                        break;
                    case "i":
                    case "em":
                        italic = Math.Max(0, italic + closing);
                        break;
                    case "br":
                        AddSpan(result, "\n", 0, 0);
                        break;
                    case "p":
                    case "div":
                        if (closing < 0)
                            AddSpan(result, "\n", 0, 0);
                        break;
                }
            }
            // Null or empty input gives a FormattedString with no spans.
            AddSpan(result, html.Substring(position), bold, italic);
            return result;
        }

        private static void AddSpan(FormattedString result, string text, int bold, int italic)
        {
            if (text.Length == 0)
                return;
            var attributes = (bold > 0 ? FontAttributes.Bold : FontAttributes.None) | (italic > 0 ? FontAttributes.Italic : FontAttributes.None);
            // Decoding runs after tag matching, so "&lt;b&gt;" shows as literal text, not bold.
            result.Spans.Add(new Span { Text = WebUtility.HtmlDecode(text), FontAttributes = attributes });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
