// Stand-in for Acr.UserDialogs (library not served here): each dialog is written to the program's
// output when shown and stays open until the person answers it; the answer comes from the launcher
// (UserDialogs.OpenDialogs, UserDialogs.Answer). Toasts are only written; the loading dialog is
// open until hidden and has no button.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        Black,
        None
    }

    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
        void Hide();
    }

    public interface IUserDialogs
    {
        Task AlertAsync(string message, string title = null, string okText = null);
        IDisposable Alert(string message, string title = null, string okText = null);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);
        Task<bool> ConfirmAsync(ConfirmConfig config);
        IDisposable ActionSheet(ActionSheetConfig config);
        IDisposable Toast(string message);
        IProgressDialog Progress(ProgressDialogConfig config);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
    }

    public class ConfirmConfig
    {
        public string Message { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";

        public ConfirmConfig SetMessage(string message) { Message = message; return this; }
        public ConfirmConfig SetOkText(string text) { OkText = text; return this; }
        public ConfirmConfig SetCancelText(string text) { CancelText = text; return this; }
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text)
        {
            Text = text;
        }

        public string Text { get; }
        public Action Action { get; set; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; } = new List<ActionSheetOption>();
        public ActionSheetOption Cancel { get; set; }
        public ActionSheetOption Destructive { get; set; }

        public ActionSheetConfig SetTitle(string title) { Title = title; return this; }
        public ActionSheetConfig SetCancel(string text) { Cancel = new ActionSheetOption(text); return this; }
        public ActionSheetConfig SetDestructive(string text) { Destructive = new ActionSheetOption(text); return this; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public bool IsDeterministic { get; set; }
        public bool AutoShow { get; set; } = true;
        public MaskType MaskType { get; set; } = MaskType.Black;
        public string CancelText { get; set; } = "Cancel";
        public Action OnCancel { get; set; }

        public ProgressDialogConfig SetTitle(string title) { Title = title; return this; }
        public ProgressDialogConfig SetCancel(string text, Action onCancel) { CancelText = text; OnCancel = onCancel; return this; }
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new ConsoleUserDialogs();

        // The Android host calls this with its activity; dialogs written to the output need none.
        public static void Init(object activity)
        {
        }

        // The launcher uses this: the dialogs on screen, bottom first, with the buttons a person can press.
        public static IReadOnlyList<(string Title, string Message, IReadOnlyList<string> Buttons)> OpenDialogs
        {
            get
            {
                lock (Open)
                    return Open.Select(d => (d.Title, d.Message, (IReadOnlyList<string>)d.Buttons.Select(b => b.Text).ToList())).ToList();
            }
        }

        // The launcher uses this: presses the button with this text on the top dialog that has one; false if none has.
        public static bool Answer(string buttonText)
        {
            OpenDialog dialog;
            (string Text, Action Press) button;
            lock (Open)
            {
                dialog = Enumerable.Reverse(Open).FirstOrDefault(d => d.Buttons.Any(b => string.Equals(b.Text, buttonText, StringComparison.OrdinalIgnoreCase)));
                if (dialog == null)
                    return false;
                button = dialog.Buttons.First(b => string.Equals(b.Text, buttonText, StringComparison.OrdinalIgnoreCase));
                Open.Remove(dialog);
            }
            Console.WriteLine($"[Dialog] answered: {button.Text}");
            button.Press?.Invoke();
            return true;
        }

        internal static readonly List<OpenDialog> Open = new List<OpenDialog>();

        internal static OpenDialog Show(string kind, string title, string message, params (string Text, Action Press)[] buttons)
        {
            var dialog = new OpenDialog { Title = title, Message = message, Buttons = buttons.Where(b => b.Text != null).ToList() };
            lock (Open)
                Open.Add(dialog);
            var text = string.Join(": ", new[] { title, message }.Where(t => !string.IsNullOrEmpty(t)));
            Console.WriteLine($"[{kind}] {text}{string.Concat(dialog.Buttons.Select(b => " [" + b.Text + "]"))}");
            return dialog;
        }

        internal static void Close(OpenDialog dialog)
        {
            lock (Open)
                Open.Remove(dialog);
        }
    }

    internal class OpenDialog : IDisposable
    {
        public string Title;
        public string Message;
        public List<(string Text, Action Press)> Buttons;

        public void Dispose() => UserDialogs.Close(this);
    }

    internal class ConsoleUserDialogs : IUserDialogs
    {
        public Task AlertAsync(string message, string title = null, string okText = null)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            UserDialogs.Show("Alert", title, message, (okText ?? "OK", () => tcs.TrySetResult(true)));
            return tcs.Task;
        }

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            return UserDialogs.Show("Alert", title, message, (okText ?? "OK", null));
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            UserDialogs.Show("Confirm", title, message,
                (okText ?? "OK", () => tcs.TrySetResult(true)),
                (cancelText ?? "Cancel", () => tcs.TrySetResult(false)));
            return tcs.Task;
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            return ConfirmAsync(config.Message, null, config.OkText, config.CancelText);
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            var buttons = config.Options.Select(o => (o.Text, o.Action)).ToList();
            if (config.Destructive != null)
                buttons.Add((config.Destructive.Text, config.Destructive.Action));
            if (config.Cancel != null)
                buttons.Add((config.Cancel.Text, config.Cancel.Action));
            return UserDialogs.Show("ActionSheet", config.Title, null, buttons.ToArray());
        }

        public IDisposable Toast(string message)
        {
            Console.WriteLine($"[Toast] {message}");
            return new OpenDialog();
        }

        public IProgressDialog Progress(ProgressDialogConfig config)
        {
            return new ProgressDialog(config);
        }

        OpenDialog _loading;

        // One loading dialog at a time: showing it again replaces the open one.
        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            // The maskType argument is ignored in this stub, while the library uses it to set the
            // overlay behind the loading indicator.
            Interlocked.Exchange(ref _loading, UserDialogs.Show("Loading", null, title))?.Dispose();
        }

        public void HideLoading()
        {
            Interlocked.Exchange(ref _loading, null)?.Dispose();
        }
    }

    internal class ProgressDialog : IProgressDialog
    {
        readonly ProgressDialogConfig _config;
        OpenDialog _shown;
        int _percent;

        public ProgressDialog(ProgressDialogConfig config)
        {
            _config = config;
            // With AutoShow false this stub never shows or writes the dialog, and its
            // IProgressDialog has no Show method to show it later, unlike the library's.
            if (config.AutoShow)
            {
                // Only a dialog with a cancel action offers a button.
                var cancel = config.OnCancel == null ? new (string, Action)[0] : new[] { (config.CancelText, (Action)Cancel) };
                _shown = UserDialogs.Show("Progress", null, Describe(), cancel);
            }
        }

        public int PercentComplete
        {
            get => _percent;
            set
            {
                _percent = value;
                if (_shown != null && _config.IsDeterministic)
                {
                    _shown.Message = Describe();
                    Console.WriteLine($"[Progress] {Describe()}");
                }
            }
        }

        string Describe() => _config.IsDeterministic ? $"{_config.Title} {_percent}%" : _config.Title;

        void Cancel()
        {
            _shown = null;
            _config.OnCancel?.Invoke();
        }

        public void Hide()
        {
            if (_shown != null)
                UserDialogs.Close(_shown);
            _shown = null;
        }

        public void Dispose() => Hide();
    }
}
