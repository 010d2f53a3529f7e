// Stand-in for ZXing.Net.Mobile.Forms (library not served here): the camera scanner view. There is
// no camera here: the launcher hands in the text of a scanned barcode, which reaches the scanner
// view that started scanning last and is still scanning, as a ZXing.Result through its
// ScanResultCommand.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public static readonly BindableProperty ScanResultCommandProperty =
            BindableProperty.Create(nameof(ScanResultCommand), typeof(ICommand), typeof(ZXingScannerView));

        public static readonly BindableProperty IsScanningProperty =
            BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false,
                propertyChanged: (b, o, n) => { if ((bool)n) Started((ZXingScannerView)b); });

        // Views in the order they started scanning, the last one on top.
        static readonly List<WeakReference<ZXingScannerView>> _started = new List<WeakReference<ZXingScannerView>>();

        public ICommand ScanResultCommand
        {
            get => (ICommand)GetValue(ScanResultCommandProperty);
            set => SetValue(ScanResultCommandProperty, value);
        }

        public bool IsScanning
        {
            get => (bool)GetValue(IsScanningProperty);
            set => SetValue(IsScanningProperty, value);
        }

        /// <summary>The phone here has a torch.</summary>
        public bool HasTorch => true;

        public bool IsTorchOn { get; private set; }

        public void AutoFocus()
        {
            // No lens to focus.
        }

        public void ToggleTorch()
        {
            IsTorchOn = !IsTorchOn;
        }

        static void Started(ZXingScannerView view)
        {
            lock (_started)
            {
                _started.RemoveAll(w => !w.TryGetTarget(out var v) || v == view);
                _started.Add(new WeakReference<ZXingScannerView>(view));
            }
        }

        // The launcher uses this: a barcode with this text is scanned; returns false when no view is scanning.
        public static bool Scan(string text)
        {
            ZXingScannerView view = null;
            lock (_started)
            {
                for (int i = _started.Count - 1; i >= 0 && view == null; i--)
                {
                    if (_started[i].TryGetTarget(out var v) && v.IsScanning)
                        view = v;
                }
            }
            if (view == null)
                return false;

            var result = new Result(text, System.Text.Encoding.UTF8.GetBytes(text), new ResultPoint[0], BarcodeFormat.QR_CODE,
                DateTime.Now.Ticks);
            var command = view.ScanResultCommand;
            if (command != null && command.CanExecute(result))
                command.Execute(result);
            return true;
        }
    }
}
