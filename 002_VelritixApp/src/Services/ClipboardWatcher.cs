using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Velritix.App.Services
{
    /// <summary>
    /// Listens for clipboard changes on a window's handle and, while Enabled, raises TextCopied
    /// with the text that another program copied.
    /// </summary>
    public sealed class ClipboardWatcher : IDisposable
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private HwndSource? _source;

        public bool Enabled { get; set; }
        public event Action<string>? TextCopied;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardOwner();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        public void Attach(Window window)
        {
            if (_source != null) return;
            IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(handle);
            _source?.AddHook(WndProc);
            AddClipboardFormatListener(handle);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE && Enabled)
            {
                // A copy made by this program (Copy URL, Copy SHA) is not a new link.
                GetWindowThreadProcessId(GetClipboardOwner(), out uint ownerPid);
                if (ownerPid == (uint)Environment.ProcessId) return IntPtr.Zero;
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        string text = Clipboard.GetText().Trim();
                        if (text.Length > 0) TextCopied?.Invoke(text);
                    }
                }
                catch (ExternalException)
                {
                    // Another program holds the clipboard; this change is skipped.
                }
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_source == null) return;
            RemoveClipboardFormatListener(_source.Handle);
            _source.RemoveHook(WndProc);
            _source = null;
        }
    }
}
