using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Draverix.Graide.Gui {
	public static class Win32 {
		public const int DLGC_WANTALLKEYS = 0x0004;
		public const int GA_PARENT = 1;
		public const int GA_ROOT = 2;
		public const int GA_ROOTOWNER = 3;
		public const int GWL_EXSTYLE = -20;
		public const uint PM_REMOVE = 1;
		public const int SWP_NOSIZE = 0x0001;
		public const int SWP_NOMOVE = 0x0002;
		public const int SWP_NOZORDER = 0x0004;
		public const int SWP_FRAMECHANGED = 0x0020;
		public const int WH_GETMESSAGE = 3;
		public const uint WM_CLIPBOARDUPDATE = 0x031D;
		public const uint WM_COMMAND = 0x0111;
		public const uint WM_DESTROY = 0x0002;
		public const uint WM_GETDLGCODE = 0x0087;
		public const uint WM_HELP = 0x0053;
		public const uint WM_KEYDOWN = 0x0100;
		public const uint WM_KILLFOCUS = 0x0008;
		public const uint WM_MOUSEWHEEL = 0x020A;
		public const uint WM_SETICON = 0x0080;
		public const uint WM_USER = 0x0400;
		public const int WS_EX_DLGMODALFRAME = 0x1;

		/// <summary>
		/// Registers the window to receive notifications when the contents of the clipboard have changed.
		/// </summary>
		public static bool AddClipboardFormatListener(IntPtr handle) {
			return SafeNativeMethods.AddClipboardFormatListener(handle);
		}

		public static Point GetCursorPos() {
			POINT p;
			// The return value is not checked; if the call fails, p keeps its default of (0,0).
			SafeNativeMethods.GetCursorPos(out p);
			return new Point(p.x, p.y);
		}

		/// <summary>
		/// Retrieves the handle to the topmost parent or owner window of the specified window.
		/// </summary>
		public static IntPtr GetRootOwner(IntPtr handle) {
			return SafeNativeMethods.GetAncestor(handle, GA_ROOTOWNER);
		}

		/// <summary>
		/// Retrieves the handle to the topmost top-level parent window of the specified window.
		/// </summary>
		public static IntPtr GetTopLevelParent(IntPtr handle) {
			return SafeNativeMethods.GetAncestor(handle, GA_ROOT);
		}

		public static int GetXLParam(System.IntPtr lParam) {
			// Low 16 bits as a signed value, so coordinates left of or above the origin stay
			// negative, e.g. 0xFFFF gives -1.
			return unchecked((short)(long)lParam);
		}

		public static int GetYLParam(System.IntPtr lParam) {
			// High 16 bits of the low word, sign-extended the same way; bits above 32 on 64-bit
			// are ignored.
			return unchecked((short)((long)lParam >> 16));
		}

		/// <summary>
		/// The window must already have a handle (after SourceInitialized), otherwise Handle is
		/// zero.
		/// </summary>
		public static void MakeDialog(Window window) {
			IntPtr handle = new WindowInteropHelper(window).Handle;
			int style = SafeNativeMethods.GetWindowLong(handle, GWL_EXSTYLE);
			SafeNativeMethods.SetWindowLong(handle, GWL_EXSTYLE, style | WS_EX_DLGMODALFRAME);
			// SWP_FRAMECHANGED is required for the new extended style to take effect; the other
			// flags keep position, size and Z-order.
			SafeNativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
										   SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
		}

		/// <summary>
		/// Unregisters the window from the clipboard format listener list.
		/// </summary>
		public static bool RemoveClipboardFormatListener(IntPtr handle) {
			return SafeNativeMethods.RemoveClipboardFormatListener(handle);
		}

		public static void SetCursorPos(double x, double y) {
			// Rounds to the nearest pixel, e.g. 10.6 gives 11 and -10.6 gives -11.
			SafeNativeMethods.SetCursorPos((int)Math.Floor(x + 0.5), (int)Math.Floor(y + 0.5));
		}

		/// <summary>
		/// Field order and types must match the native layout because the struct is marshalled as
		/// is.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct HELPINFO {
			public uint cbSize;
			public int iContextType;
			public int iCtrlId;
			public IntPtr hItemHandle;
			public UIntPtr dwContextId;
			public POINT MousePos;
		}

		/// <summary>
		/// Signature of a Windows hook callback, such as the one used with WH_GETMESSAGE.
		/// </summary>
		internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential)]
		internal struct MSG {
			public IntPtr hwnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public POINT pt;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct POINT {
			public int x;
			public int y;
		}
	}
}
