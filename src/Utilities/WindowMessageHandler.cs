/*
 * Subclasses a native window by swapping its window procedure for a managed one. Each message the
 * window receives is raised as a WindowMessage event. If a handler sets Handled, the message
 * returns zero and the previous procedure is skipped; otherwise the message is forwarded to the
 * procedure that was in place at construction.
 */
using System.Runtime.InteropServices;

namespace BluOSWindowsTools.Utilities
{
    public class WindowMessageHandler
    {
        private const int GWL_WNDPROC = -4;
        private readonly IntPtr _hwnd;
        private readonly WinProc _newWndProc;
        private readonly IntPtr _oldWndProc;

        public WindowMessageHandler(IntPtr hwnd)
        {
            _hwnd = hwnd;
            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code still calls through its function pointer.
            _newWndProc = new WinProc(WndProc);
            // The previous procedure must be read before it is replaced, because unhandled
            // messages are passed on to it.
            _oldWndProc = GetWindowLongPtr(hwnd, GWL_WNDPROC);
            var newWndProcPtr = Marshal.GetFunctionPointerForDelegate(_newWndProc);
            SetWindowLongPtr(hwnd, GWL_WNDPROC, newWndProcPtr);
        }

        public event EventHandler<WindowMessageEventArgs>? WindowMessage;

        private IntPtr WndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            var e = new WindowMessageEventArgs
            {
                MessageId = msg,
                WParam = wParam,
                LParam = lParam,
                Handled = false
            };

            WindowMessage?.Invoke(this, e);

            if (e.Handled)
            {
                // A handled message returns zero and is not passed to the previous procedure.
                return IntPtr.Zero;
            }

            // Unhandled messages keep the window's normal behaviour by forwarding to the saved
            // procedure with the original arguments.
            return CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        private delegate IntPtr WinProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);
    }

    public class WindowMessageEventArgs : EventArgs
    {
        public uint MessageId { get; set; }
        public UIntPtr WParam { get; set; }
        public IntPtr LParam { get; set; }
        public bool Handled { get; set; }
    }
}
