// Stand-in for the phone's screen: reads what the Forms app shows (the open dialogs, the top page
// with its title and toolbar, the side menu when it is open) into lines of text, and remembers for
// each shown thing what touching it does, as Forms' Android renderers would: a button's click, a
// toolbar item's activation, a list row's tap (SelectedItem, ItemTapped) and long press (its
// context actions), a tap gesture, and the inputs (entry, editor, search bar, switch, picker, date
// and time pickers) found by their names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Launcher
{
    /// <summary>One thing on the screen: its line (null when it is part of a list row's line).</summary>
    public class Shown
    {
        public string Line;
        public string[] Texts = new string[0];
        public Action Tap;
        public Action<string> Type;
        public View Field;
        public string[] Names = new string[0];
        /// <summary>A list row's context actions (shown on a long press).</summary>
        public IList<MenuItem> Actions;
    }

    public class Screen
    {
        public readonly List<Shown> Items = new List<Shown>();
        public readonly List<WebView> WebViews = new List<WebView>();
        /// <summary>The context actions of the row held down, shown until one is tapped or another touch.</summary>
        public static IList<MenuItem> Held;
        string _lastLabel;

        public static Screen Read()
        {
            var screen = new Screen();
            foreach (var (title, message, buttons) in UserDialogs.OpenDialogs)
                screen.Add(string.Join(": ", new[] { "dialog", title, message }.Where(t => !string.IsNullOrEmpty(t))) +
                           string.Concat(buttons.Select(b => $" [{b}]")));

            var chain = Pages();
            if (chain.Count == 0)
            {
                screen.Add("(nothing on the screen yet)");
                return screen;
            }
            var top = chain.Last();
            var header = new Screen();
            header.Add(top.Title);
            if (NavigationPage.GetTitleView(top) is View titleView)
                header.Walk(titleView, null);
            screen.Add("== " + header.Line() + " ==");
            var masterDetail = chain.OfType<MasterDetailPage>().LastOrDefault();
            var toolbar = chain.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (masterDetail != null || toolbar.Any())
                screen.Add("toolbar: " + string.Join(" | ", (masterDetail != null ? new[] { "(menu)" } : new string[0]).Concat(toolbar.Select(t => t.Text))));
            foreach (var item in toolbar)
                screen.Items.Add(new Shown { Texts = new[] { item.Text }, Tap = item.IsEnabled ? ((IMenuItemController)item).Activate : null });
            // A long press on a row shows its context actions in the action bar.
            if (Held != null)
            {
                screen.Add("context actions: " + string.Join(" | ", Held.Select(m => m.Text)));
                screen.Items.AddRange(Held.Select(m => new Shown { Texts = new[] { m.Text }, Tap = ((IMenuItemController)m).Activate }));
            }
            if (masterDetail?.IsPresented == true)
            {
                screen.Add("-- side menu --");
                screen.Walk(masterDetail.Master, null);
                screen.Add("-- end of side menu --");
            }
            screen.Walk(top, null);
            return screen;
        }

        /// <summary>
        /// The pages on show: the top modal (else the main page), down through the navigation
        /// pages' current pages and the master/detail pages' details.
        /// </summary>
        public static List<Page> Pages()
        {
            var chain = new List<Page>();
            var main = Application.Current?.MainPage;
            for (var page = main?.Navigation.ModalStack.LastOrDefault() ?? main; page != null;)
            {
                chain.Add(page);
                page = page is NavigationPage nav ? nav.CurrentPage : (page as MasterDetailPage)?.Detail;
            }
            return chain;
        }

        public override string ToString() =>
            string.Concat(Items.Where(i => i.Line != null).Select(i => i.Line + Environment.NewLine));

        void Add(string line, Action tap = null, params string[] texts) =>
            Items.Add(new Shown { Line = line, Tap = tap, Texts = texts.Length > 0 ? texts : new[] { line } });

        /// <summary>An input, found by its placeholder or title, x:Name, AutomationId or the label before it.</summary>
        void Input(View field, string label, string value, Action<string> set, params string[] names)
        {
            names = names.Concat(new[] { field.StyleId, field.AutomationId, _lastLabel }).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
            Items.Add(new Shown { Line = $"<{names.FirstOrDefault() ?? label}: {value}>", Field = field, Names = names, Texts = new[] { value ?? "" }, Type = set });
        }

        /// <summary>Touching the field focuses it, the keyboard sets its text, touching elsewhere unfocuses it.</summary>
        static void Typed(InputView input, string text)
        {
            input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            input.Text = text;
            input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        void Walk(Element element, Action tap)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is View view && view.IsEnabled && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer gesture)
                tap = () => gesture.SendTapped(view);
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    if (label.TextType == TextType.Html && text != null)
                        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " ")).Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        Add(text, tap);
                        _lastLabel = text;
                    }
                    return;
                case Button button:
                    Add(button.IsEnabled ? $"[ {button.Text} ]" : $"[ {button.Text} ] (disabled)", button.IsEnabled ? button.SendClicked : null, button.Text);
                    return;
                case Entry entry:
                    Input(entry, "entry", entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text, text => Typed(entry, text), entry.Placeholder);
                    return;
                case Editor editor:
                    Input(editor, "editor", editor.Text, text => Typed(editor, text), editor.Placeholder);
                    return;
                case SearchBar search:
                    Input(search, "search", search.Text, text =>
                    {
                        Typed(search, text);
                        search.OnSearchButtonPressed();
                    }, search.Placeholder);
                    return;
                case Switch toggle:
                    // No value (toggle) flips it.
                    Input(toggle, "switch", toggle.IsToggled ? "on" : "off", on => toggle.IsToggled = on == null ? !toggle.IsToggled : on == "on" || on == "true");
                    return;
                case Picker picker:
                    Input(picker, "picker", picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "", choice =>
                    {
                        var index = picker.Items.ToList().FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
                        picker.SelectedIndex = index >= 0 ? index : throw new FormatException($"{picker.Title} has no {choice}: {string.Join(", ", picker.Items)}");
                    }, picker.Title);
                    return;
                case DatePicker date:
                    Input(date, "date", date.Date.ToString(date.Format), day => date.Date = DateTime.Parse(day, CultureInfo.InvariantCulture));
                    return;
                case TimePicker time:
                    Input(time, "time", DateTime.Today.Add(time.Time).ToString(time.Format), at => time.Time = TimeSpan.Parse(at, CultureInfo.InvariantCulture));
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                        Add("(busy)");
                    return;
                case Image image:
                    if (image.Source is FileImageSource file && !string.IsNullOrEmpty(file.File))
                        Add($"({System.IO.Path.GetFileNameWithoutExtension(file.File)})", tap);
                    else if (image.Source is StreamImageSource picture)
                        using (var data = picture.Stream(System.Threading.CancellationToken.None).Result)
                            Add($"(picture, {data.Length} bytes)", tap);
                    return;
                case WebView web:
                    WebViews.Add(web);
                    Add($"(web page {(web.Source as UrlWebViewSource)?.Url})");
                    Items.AddRange(Browser.For(web).Show());
                    return;
                case ZXingScannerView scanner:
                    Add(scanner.IsScanning ? "(camera: scanning for a barcode)" : "(camera)");
                    return;
                case ListView list:
                    List(list);
                    return;
                case TableView table:
                    var model = ((ITableViewController)table).Model;
                    for (var section = 0; section < model.GetSectionCount(); section++)
                    {
                        if (!string.IsNullOrEmpty(model.GetSectionTitle(section)))
                            Add("## " + model.GetSectionTitle(section));
                        for (var row = 0; row < model.GetRowCount(section); row++)
                        {
                            int s = section, r = row;
                            Row(model.GetCell(section, row), () => model.RowSelected(s, r));
                        }
                    }
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, tap);
        }

        /// <summary>A list's header, rows made from its item template (under their group headers) and footer.</summary>
        void List(ListView list)
        {
            var controller = (IListViewController)list;
            if (controller.HeaderElement != null)
                Walk(controller.HeaderElement, null);
            ITemplatedItemsList<Cell> items = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    Add("## " + CellParts(group.HeaderContent).Line());
                    for (var i = 0; i < group.Count; i++)
                    {
                        int gi = g, ii = i;
                        var cell = group[i];
                        Row(cell, () => list.NotifyRowTapped(gi, ii, cell));
                    }
                }
            }
            else
            {
                for (var i = 0; i < items.Count; i++)
                {
                    int ii = i;
                    var cell = items[i];
                    Row(cell, () => list.NotifyRowTapped(ii, cell));
                }
            }
            if (controller.FooterElement != null)
                Walk(controller.FooterElement, null);
        }

        /// <summary>
        /// One row: a line of the cell's texts and views; tapping the row taps the cell, while its
        /// buttons, tap gestures and inputs stay reachable on their own.
        /// </summary>
        void Row(Cell cell, Action tap)
        {
            var parts = CellParts(cell);
            Items.AddRange(parts.Items.Where(p => p.Tap != null || p.Field != null).Select(p => new Shown { Texts = p.Texts, Tap = p.Tap, Type = p.Type, Field = p.Field, Names = p.Names }));
            Items.Add(new Shown { Line = "• " + parts.Line(), Texts = parts.Items.SelectMany(p => p.Texts).ToArray(), Tap = cell.IsEnabled ? tap : null,
                                  Actions = cell.HasContextActions ? cell.ContextActions : null });
        }

        /// <summary>What a cell (a list's text cell, or a view cell) shows.</summary>
        static Screen CellParts(Cell cell)
        {
            var parts = new Screen();
            if (cell is TextCell text)
                parts.Add(text.Text + (string.IsNullOrEmpty(text.Detail) ? "" : " | " + text.Detail));
            else if (cell is ViewCell viewCell && viewCell.View != null)
                parts.Walk(viewCell.View, null);
            return parts;
        }

        string Line() => string.Join(" | ", Items.Select(p => p.Line).Where(l => !string.IsNullOrEmpty(l)));

        /// <summary>The first thing whose text (or name) is the one given, else the first that contains it.</summary>
        public Shown Find(string text, Func<Shown, bool> usable, Func<Shown, string[]> keys)
        {
            var candidates = Items.Where(usable).ToList();
            return candidates.FirstOrDefault(i => keys(i).Any(k => string.Equals(k?.Trim(), text, StringComparison.OrdinalIgnoreCase)))
                ?? candidates.FirstOrDefault(i => keys(i).Any(k => k != null && k.Contains(text, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
