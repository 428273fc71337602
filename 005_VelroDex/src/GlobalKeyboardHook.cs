/*
 * Installs a low-level keyboard hook across the desktop session and raises KeyUp when a key in
 * HookedKeys is released. hook() installs it once and keeps the delegate in a field. Windows then
 * calls hookProc for each keyboard event, and hookProc filters the event and passes it on to the
 * next hook every time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelroDex
{
    /// <summary>
    /// Low-level keyboard hook for the whole session: raises KeyUp for the hooked keys only.
    /// One hook is kept however often hook() is called.
    /// </summary>
    public class GlobalKeyboardHook
    {
        private delegate IntPtr HookProc(int code, IntPtr wParam, ref KeyboardHookStruct lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardHookStruct
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYUP = 0x105;

        public List<Keys> HookedKeys = new List<Keys>();

        public event KeyEventHandler KeyUp;

        private IntPtr hhook = IntPtr.Zero;
        // Held in a field so the delegate lives as long as the hook.
        private HookProc proc;

        public void hook()
        {
            // A second call keeps the existing hook instead of adding another.
            if (hhook != IntPtr.Zero)
            {
                return;
            }
            proc = hookProc;
            // Thread id 0 with WH_KEYBOARD_LL hooks input for all threads, and the module handle
            // comes from User32.
            hhook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, LoadLibrary("User32"), 0);
        }

        private IntPtr hookProc(int code, IntPtr wParam, ref KeyboardHookStruct lParam)
        {
            int msg = wParam.ToInt32();
            Keys key = (Keys)lParam.vkCode;
            // Negative codes are passed on untouched, and key-down messages raise nothing.
            if (code >= 0 && (msg == WM_KEYUP || msg == WM_SYSKEYUP) && HookedKeys.Contains(key))
            {
                KeyUp?.Invoke(this, new KeyEventArgs(key));
            }
            // Passed on in every case, so other hooks and the focused window still get the key.
            return CallNextHookEx(hhook, code, wParam, ref lParam);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr hInstance, uint threadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, ref KeyboardHookStruct lParam);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string lpFileName);
    }
}
