/*
 * Declares the Win32 functions that the toolbar, popup-menu and subclassing code calls directly,
 * with no wrapping or error handling, so each caller must check the returned bool or handle
 * itself. A popup menu is built from CreatePopupMenu, filled with InsertMenuItem, shown with
 * TrackPopupMenu and released with DestroyMenu. Resource data comes from FindResource, then
 * LoadResource, then LockResource, and SizeofResource gives its length in bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Draverix.Extensions
{
    /// <summary>
    /// The user32, kernel32 and comctl32 functions behind the toolbar, menu and subclass code.
    /// </summary>
    internal static class SafeNativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out Win32.RECT rect);

        /// <summary>
        /// The point is passed by ref because it is converted from client to screen coordinates in
        /// place.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point point);

        [DllImport("user32.dll")]
        public static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "InsertMenuItemW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InsertMenuItem(IntPtr hMenu, uint item, [MarshalAs(UnmanagedType.Bool)] bool byPosition, ref Win32.MENUITEMINFO mii);

        /// <summary>
        /// The reserved argument must be zero, and the meaning of the uint result depends on the
        /// flags: it is a command identifier only when the return-command flag is set.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint TrackPopupMenu(IntPtr hMenu, uint flags, int x, int y, int reserved, IntPtr hWnd, IntPtr rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyMenu(IntPtr hMenu);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        /// <summary>
        /// The ref IntPtr is forwarded to every callback invocation as lParam, so the caller and
        /// the callback share a single slot.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, Win32.EnumWindowsProc callback, ref IntPtr result);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(Win32.EnumWindowsProc callback, ref IntPtr result);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This overload passes the address of a TBBUTTON, for toolbar messages that read or fill
        /// one.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, ref Win32.TBBUTTON lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WaitMessage();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        /// <summary>
        /// The name and type are IntPtr so that integer resource identifiers can be passed as well
        /// as string pointers.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr FindResource(IntPtr hModule, IntPtr name, IntPtr type);

        [DllImport("kernel32.dll")]
        public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LockResource(IntPtr hResData);

        /// <summary>
        /// Native code keeps only a function pointer to the delegate, so it must stay referenced
        /// until RemoveWindowSubclass has run with the same delegate and id.
        /// </summary>
        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowSubclass(IntPtr hWnd, Win32.SubclassProc subclassProc, UIntPtr idSubclass, IntPtr refData);

        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RemoveWindowSubclass(IntPtr hWnd, Win32.SubclassProc subclassProc, UIntPtr idSubclass);

        [DllImport("comctl32.dll")]
        public static extern IntPtr DefSubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
    }
}
