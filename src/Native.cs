using System;
using System.Runtime.InteropServices;

namespace Snout
{
    // The few Windows calls the forms make. Where the Windows DLLs are absent, as under Mono,
    // each call does nothing instead of throwing, so the windows still open.
    internal static class Native
    {
        /// <summary>
        /// DWMWA_WINDOW_CORNER_PREFERENCE, and DWMWCP_ROUND as its value.
        /// </summary>
        private const int CornerPreference = 33;
        private const int Round = 2;

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCaptureCore();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageCore(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

        [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
        private static extern int SetAppUserModelIdCore(string appId);

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool RegisterHotKeyCore(IntPtr hWnd, int id, int modifiers, int key);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool UnregisterHotKeyCore(IntPtr hWnd, int id);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindowCore(IntPtr hWnd);

        public static void ReleaseCapture()
        {
            Try(delegate { ReleaseCaptureCore(); });
        }

        public static void SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Try(delegate { SendMessageCore(hWnd, msg, wParam, lParam); });
        }

        // Windows 11 rounds the corners of a frameless window only when asked through DWM.
        public static void SetRoundCorners(IntPtr hWnd)
        {
            Try(delegate { int value = Round; DwmSetWindowAttribute(hWnd, CornerPreference, ref value, sizeof(int)); });
        }

        public static void SetCurrentProcessExplicitAppUserModelID(string appId)
        {
            Try(delegate { SetAppUserModelIdCore(appId); });
        }

        public static void RegisterHotKey(IntPtr hWnd, int id, int modifiers, int key)
        {
            Try(delegate { RegisterHotKeyCore(hWnd, id, modifiers, key); });
        }

        public static void UnregisterHotKey(IntPtr hWnd, int id)
        {
            Try(delegate { UnregisterHotKeyCore(hWnd, id); });
        }

        public static void SetForegroundWindow(IntPtr hWnd)
        {
            Try(delegate { SetForegroundWindowCore(hWnd); });
        }

        /// <summary>
        /// A missing DLL or entry point throws when the call is first made; that is the
        /// non-Windows case and is passed over.
        /// </summary>
        private static void Try(Action call)
        {
            try
            {
                call();
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
