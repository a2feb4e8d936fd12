/*
 * Declares the user32 and kernel32 functions that Win32 and GraideGui call, using the MSG, POINT
 * and HookProc types of Win32. The declarations that take text or messages use CharSet.Unicode, so
 * the W entry points are bound. Each BOOL result is marshalled as bool.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// The user32 and kernel32 functions behind Win32 and GraideGui.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// PeekMessage, TranslateMessage and DispatchMessage make up a message pump: PeekMessage
        /// returns false when no message is waiting, and removeMessage decides whether a found
        /// message is taken off the queue.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PeekMessage(out Win32.MSG msg, IntPtr hWnd, uint filterMin, uint filterMax, uint removeMessage);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool TranslateMessage(ref Win32.MSG msg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DispatchMessage(ref Win32.MSG msg);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(Win32.POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetCapture();

        /// <summary>
        /// Native code holds only a function pointer, so the hookProc delegate must stay referenced
        /// until UnhookWindowsHookEx. A threadId from GetCurrentThreadId limits the hook to this
        /// thread. The function returns zero on failure.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowsHookEx(int hookType, Win32.HookProc hookProc, IntPtr module, uint threadId);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// A hook procedure calls this to pass the event on to the next hook in the chain.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        /// <summary>
        /// Writes at most maxCount characters, including the terminator, into className, and
        /// returns the length, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// SendMessage returns only after the target window has handled the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A registered window receives WM_CLIPBOARDUPDATE until it calls
        /// RemoveClipboardFormatListener.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AddClipboardFormatListener(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RemoveClipboardFormatListener(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out Win32.POINT point);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// These take and return 32-bit values, which suits fields such as window styles.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);

        /// <summary>
        /// The flags choose which of position, size and z-order the call changes.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    }
}
