using System;
using System.Security;
using System.Windows;
using System.Windows.Interop;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// A Win32 utility class.
    /// </summary>
    public static class Win32
    {
        public const int DLGC_WANTALLKEYS = 4;
        public const int GA_PARENT = 1;
        public const int GA_ROOT = 2;
        public const int GA_ROOTOWNER = 3;
        public const int GWL_EXSTYLE = -20;
        public const uint PM_REMOVE = 1;
        public const int WS_EX_DLGMODALFRAME = 1;
        public const int SWP_NOSIZE = 1;
        public const int SWP_NOMOVE = 2;
        public const int SWP_NOZORDER = 4;
        public const int SWP_FRAMECHANGED = 32;
        public const int WH_GETMESSAGE = 3;
        public const uint WM_CLIPBOARDUPDATE = 797;
        public const uint WM_COMMAND = 273;
        public const uint WM_DESTROY = 2;
        public const uint WM_GETDLGCODE = 135;
        public const uint WM_HELP = 83;
        public const uint WM_KEYDOWN = 256;
        public const uint WM_KILLFOCUS = 8;
        public const uint WM_MOUSEWHEEL = 522;
        public const uint WM_SETICON = 128;
        public const uint WM_USER = 1024;
        
        /// <summary>
        /// Register the window to receive clipboard update notifications.
        /// </summary>
        public static bool AddClipboardFormatListener(IntPtr handle)
        {
            return SafeNativeMethods.AddClipboardFormatListener(handle);
        }
        
        /// <summary>
        /// Get the cursor position in screen coordinates.
        /// </summary>
        public static Point GetCursorPos()
        {
            POINT pos;
            SafeNativeMethods.GetCursorPos(out pos);
            return new Point(pos.x, pos.y);
        }
        
        /// <summary>
        /// Get the root owner window of the given window.
        /// </summary>
        public static IntPtr GetRootOwner(IntPtr handle)
        {
            return SafeNativeMethods.GetAncestor(handle, GA_ROOTOWNER);
        }
        
        /// <summary>
        /// Get the top-level parent window of the given window.
        /// </summary>
        public static IntPtr GetTopLevelParent(IntPtr handle)
        {
            return SafeNativeMethods.GetAncestor(handle, GA_ROOT);
        }
        
        /// <summary>
        /// Get the signed x coordinate from an lParam.
        /// </summary>
        public static int GetXLParam(IntPtr lParam)
        {
            // The low 16 bits are read as signed, e.g. 0xFFF6 gives -10. Only the bits are cast,
            // so 64-bit lParam values work too.
            return (short)(ushort)lParam.ToInt64();
        }
        
        /// <summary>
        /// Get the signed y coordinate from an lParam.
        /// </summary>
        public static int GetYLParam(IntPtr lParam)
        {
            // The high word of the low 32 bits, read as signed in the same way.
            return (short)(ushort)(lParam.ToInt64() >> 16);
        }
        
        /// <summary>
        /// Give the window a dialog frame.
        /// </summary>
        public static void MakeDialog(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            var exStyle = SafeNativeMethods.GetWindowLong(handle, GWL_EXSTYLE);
            // SetWindowPos with SWP_FRAMECHANGED follows so the new extended style is applied.
            // Without it the frame would not redraw.
            SafeNativeMethods.SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_DLGMODALFRAME);
            SafeNativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, (uint)(SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED));
        }
        
        /// <summary>
        /// Unregister the window from clipboard update notifications.
        /// </summary>
        public static bool RemoveClipboardFormatListener(IntPtr handle)
        {
            return SafeNativeMethods.RemoveClipboardFormatListener(handle);
        }
        
        /// <summary>
        /// Set the cursor position in screen coordinates.
        /// </summary>
        public static void SetCursorPos(double x, double y)
        {
            // Rounds to the nearest pixel, e.g. 10.5 gives 11 and -10.6 gives -11.
            SafeNativeMethods.SetCursorPos((int)Math.Floor(x + 0.5), (int)Math.Floor(y + 0.5));
        }
        
        /// <summary>
        /// The type of help.
        /// </summary>
        internal struct HELPINFO
        {
            /// <summary>
            /// Size of the structure, in bytes.
            /// </summary>
            public UInt32 cbSize;
            
            /// <summary>
            /// Context type. 
            /// </summary>
            public int iContextType;
            
            /// <summary>
            /// Control or menu item identifier.
            /// </summary>
            public int iCtrlId;
            
            /// <summary>
            /// Handle of the control or menu item.
            /// </summary>
            public IntPtr hItemHandle;
            
            /// <summary>
            /// Context identifier.
            /// </summary>
            public UIntPtr dwContextId;
            
            /// <summary>
            /// The x and y coordinate of the cursor when the user pressed F1 or the help button.
            /// </summary>
            public POINT MousePos;
        }

        /// <summary>
        /// Callback delegate for hooks.
        /// </summary>
        internal delegate IntPtr HookProc(
            int code,
            IntPtr wParam,
            IntPtr lParam);

        /// <summary>
        /// Contains message information from a thread's message queue.
        /// </summary>
        internal struct MSG
        {
            /// <summary>
            /// A handle to the window whose window procedure receives the message.
            /// </summary>
            public IntPtr hwnd;
            
            /// <summary>
            /// The message identifier.
            /// </summary>
            public UInt32 message;
            
            /// <summary>
            /// Additional information about the message.
            /// </summary>
            public IntPtr wParam;
            
            /// <summary>
            /// Additional information about the message.
            /// </summary>
            public IntPtr lParam;
            
            /// <summary>
            /// The time at which the message was posted.
            /// </summary>
            public UInt32 time;
            
            /// <summary>
            /// The cursor position, in screen coordinates, when the message was posted.
            /// </summary>
            public POINT pt;
        }
        
        /// <summary>
        /// Point (x, y).
        /// </summary>
        internal struct POINT
        {
            /// <summary>
            /// Horizontal position.
            /// </summary>
            public int x;
            
            /// <summary>
            /// Vertical position.
            /// </summary>
            public int y;
        }
    }
}
