using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Draverix.Extensions
{
	/// <summary>
	/// A PopupMenu that appears from the Vegas preview window's drop-down menu.
	/// </summary>
	class VegasPreviewDropDownMenu : PopupMenu
	{
		private bool inShow;
		private WindowSubclass subclass = new WindowSubclass();

		#region Properties

		/// <summary>
		/// Gets the ID of the menu's button on the Vegas preview toolbar.
		/// </summary>
		public int ButtonId { get; private set; }

		/// <summary>
		/// Gets the position of the menu's button on the Vegas preview toolbar.
		/// </summary>
		public int Position { get; private set; }

		/// <summary>
		/// Gets or sets the context-sensitive tool tip for the menu's toolbar button.
		/// </summary>
		/// <value>The tool tip text.</value>
		public string TooltipText { get; set; }

		/// <summary>
		/// Gets or sets the tool tip title for the menu's toolbar button.
		/// </summary>
		/// <value>The tool tip title.</value>
		public string TooltipTitle { get; set; }

		#endregion Properties

		/// <summary>
		/// Subscribes to Vegas integration events and tries to add the button at once; if the
		/// toolbar is not there yet, the init and command handlers retry later.
		/// </summary>
		public VegasPreviewDropDownMenu(int position, int buttonId = 100)
		{
			this.Position = position;
			this.ButtonId = buttonId;

			subclass.Message += subclass_Message;
			Module.Integration.Message += new WindowProcEventHandler(vegasIntegration_Message);
			Module.Integration.Init += new EventHandler(vegasIntegration_Init);

			AddButton();
		}

		/// <summary>
		/// Adds a drop-down button to the Vegas preview toolbar.
		/// </summary>
		private void AddButton()
		{
			// A zero handle means the preview toolbar was not found, so nothing is inserted and
			// the toolbar is not subclassed.
			var toolbar = GetToolbarWrapper();
			if (toolbar == IntPtr.Zero)
				return;

			var tbButton = new Win32.TBBUTTON();
			tbButton.iBitmap = -2;
			tbButton.idCommand = ButtonId;
			tbButton.fsState = Win32.TBSTATE_ENABLED;
			tbButton.fsStyle = Win32.BTNS_DROPDOWN | Win32.BTNS_AUTOSIZE | Win32.BTNS_WHOLEDROPDOWN;
			tbButton.iString = IntPtr.Zero;

			// TB_BUTTONSTRUCTSIZE must precede the insert so the toolbar reads TBBUTTON with the
			// managed struct's size.
			SafeNativeMethods.SendMessage(toolbar, Win32.TB_BUTTONSTRUCTSIZE, new IntPtr(Marshal.SizeOf(tbButton)), IntPtr.Zero);
			SafeNativeMethods.SendMessage(toolbar, Win32.TB_INSERTBUTTONW, new IntPtr(Position), ref tbButton);

			// The button caption starts as the text of the first radio-checked item; with none
			// checked, it keeps no text.
			foreach (MenuItem item in this.MenuItems)
			{
				if (item.RadioCheck)
				{
					SetButtonText(item.Text);
					break;
				}
			}

			// Subclassing happens only once per instance, so repeated calls do not stack handlers
			// on the toolbar.
			if (!subclass.IsActive)
				subclass.SubclassWindow(toolbar);
		}

		/// <summary>
		/// Called by EnumChildWindows for every child window.
		/// </summary>
		/// <param name="hwnd">A window handle.</param>
		/// <param name="result">Set to the Vegas preview toolbar window handle if found.  A
		/// pointer to a ref IntPtr is passed to this method from GetToolbarWrapper(), and this
		/// ref IntPtr is passed to Win32.EnumChildWindows() as this method's lParam.</param>
		/// <returns>True to continue enumeration; false to stop.</returns>
		private static bool EnumChildrenProc(IntPtr hwnd, ref IntPtr result)
		{
			// Class names longer than 255 characters are truncated and so can never match.
			StringBuilder sb = new StringBuilder(256);
			SafeNativeMethods.GetClassName(hwnd, sb, sb.Capacity);

			if (sb.ToString() == "Vegas.Class.VideoPreview.Transport")
			{
				result = hwnd;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Called by EnumWindows for every top-level window.
		/// </summary>
		/// <param name="hwnd">A window handle.</param>
		/// <param name="result">Set to the Vegas preview toolbar window handle if found.  A
		/// pointer to a ref IntPtr is passed to this method from GetToolbarWrapper(), and this
		/// ref IntPtr is passed to Win32.EnumWindows() as this method's lParam.</param>
		/// <returns>True to continue enumeration; false to stop.</returns>
		private static bool EnumWindowsProc(IntPtr hwnd, ref IntPtr result)
		{
			StringBuilder sb = new StringBuilder(256);
			SafeNativeMethods.GetClassName(hwnd, sb, sb.Capacity);

			if (sb.ToString() == "Vegas.Class.Doc")
			{
				// The same result reference is passed down, so a match in any document window's
				// children stops the outer enumeration too.
				SafeNativeMethods.EnumChildWindows(hwnd, VegasPreviewDropDownMenu.EnumChildrenProc, ref result);
				if (result != IntPtr.Zero)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Gets the Vegas preview toolbar wrapper handle.
		/// </summary>
		/// <returns>The Vegas preview toolbar wrapper handle.</returns>
		private IntPtr GetToolbarWrapper()
		{
			// Find the main Window of Vegas
			if (Module.Vegas.MainWindow == null)
				return IntPtr.Zero;
			IntPtr h = Module.Vegas.MainWindow.Handle;
			if (h == IntPtr.Zero)
				return IntPtr.Zero;

			// Find the Vegas preview toolbar window (if preview window is docked)
			IntPtr tb = IntPtr.Zero;
			// A docked preview's transport window is a descendant of the main window; an undocked
			// one is found only through the top-level scan below.
			SafeNativeMethods.EnumChildWindows(h, VegasPreviewDropDownMenu.EnumChildrenProc, ref tb);

			// Check if the preview window is undocked
			if (tb == IntPtr.Zero)
			{
				// find the Vegas preview toolbar window inside the preview window
				// they are two Vegas.Class.Doc windows, i.e. the previews are of this class
				// the preview toolbar is of class Vegas.Class.VideoPreview.Transport
				SafeNativeMethods.EnumWindows(VegasPreviewDropDownMenu.EnumWindowsProc, ref tb);

				// return if still no luck
				if (tb == IntPtr.Zero)
					return IntPtr.Zero;
			}

			// The handle returned is the transport window's first child, not the transport window
			// itself.
			return SafeNativeMethods.GetWindow(tb, Win32.GW_CHILD);
		}

		/// <summary>
		/// WindowProc for the preview toolbar.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="e">A <see cref="WindowProcEventArgs"/> instance containing the event
		/// data.</param>
		private void subclass_Message(object sender, WindowProcEventArgs e)
		{
			switch (e.Message)
			{
				case Win32.WM_DRAWITEM:
					// Owner-draw messages are handled only while this menu is showing, so other
					// menus on the toolbar keep default handling.
					if (inShow && DrawItem(e.Handle, e.LParam))
						e.Result = new IntPtr(1);
					break;
				case Win32.WM_MEASUREITEM:
					if (inShow && MeasureItem(e.Handle, e.LParam))
						e.Result = new IntPtr(1);
					break;
				case Win32.WM_NOTIFY:
					var nmhdr = (Win32.NMHDR)Marshal.PtrToStructure(e.LParam, typeof(Win32.NMHDR));
					if (nmhdr.code == Win32.TBN_DROPDOWN)
					{
						var nmtoolbar = (Win32.NMTOOLBAR)Marshal.PtrToStructure(e.LParam, typeof(Win32.NMTOOLBAR));
						if (nmtoolbar.iItem == ButtonId)
						{
							// The flag is reset in finally so an exception in Show cannot leave
							// draw and measure handling switched on.
							try
							{
								inShow = true;
								Show(e.Handle, nmtoolbar.rcButton.Left, nmtoolbar.rcButton.Bottom);
							}
							finally
							{
								inShow = false;
							}
							e.Result = IntPtr.Zero;
						}
					}
					else if (nmhdr.code == Win32.TBN_GETINFOTIPW)
					{
						var nmgetinfotiptext = (Win32.NMTBGETINFOTIP)Marshal.PtrToStructure(e.LParam, typeof(Win32.NMTBGETINFOTIP));

						if ((nmgetinfotiptext.iItem == ButtonId) && (nmgetinfotiptext.cchTextMax > 0))
						{
							// The null terminator is part of the copied length; when too long,
							// text is cut to cchTextMax - 1 characters plus the terminator, e.g.
							// cchTextMax 80 gives 79 characters and a null.
							string tipText = TooltipText + "\0";
							if (tipText.Length > nmgetinfotiptext.cchTextMax)
								tipText = tipText.Substring(0, nmgetinfotiptext.cchTextMax - 1) + "\0";

							Marshal.Copy(tipText.ToCharArray(), 0, nmgetinfotiptext.pszText, tipText.Length);

							IntPtr hWndToolTip = SafeNativeMethods.SendMessage(e.Handle, Win32.TB_GETTOOLTIPS, IntPtr.Zero, IntPtr.Zero);
							if (hWndToolTip != IntPtr.Zero)
							{
								// A null title becomes an empty string; the unmanaged copy is
								// freed right after the synchronous send.
								IntPtr titlePtr = Marshal.StringToHGlobalUni(TooltipTitle ?? "");
								SafeNativeMethods.SendMessage(hWndToolTip, Win32.TTM_SETTITLEW, IntPtr.Zero, titlePtr);
								Marshal.FreeHGlobal(titlePtr);

								// 280 is the "standard" text width; we need this explicit width because Windows can't tell how wide the title is
								SafeNativeMethods.SendMessage(hWndToolTip, Win32.TTM_SETMAXTIPWIDTH, IntPtr.Zero, new IntPtr(280));
							}

							e.Result = IntPtr.Zero;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Vegas integration window procedure.
		/// </summary>
		/// <param name="sender">The sender of the message.</param>
		/// <param name="e">A <see cref="WindowProcEventArgs"/> instance containing the event
		/// data.</param>
		private void vegasIntegration_Message(object sender, WindowProcEventArgs e)
		{
			// The command is forwarded to default processing before the button is re-added, and
			// only when the toolbar subclass is no longer active.
			if ((e.Message == Win32.WM_COMMAND) && (Win32.LOWORD(e.WParam) == 32222) && !subclass.IsActive)
			{
				e.Result = SafeNativeMethods.DefSubclassProc(e.Handle, e.Message, e.WParam, e.LParam);
				AddButton();
			}
		}

		/// <summary>
		/// Vegas integration initialization.
		/// </summary>
		private void vegasIntegration_Init(object sender, EventArgs e)
		{
			AddButton();
		}

		/// <summary>
		/// Sets the text of the preview drop-down toolbar button.
		/// </summary>
		/// <param name="text">The text.</param>
		public void SetButtonText(string text)
		{
			IntPtr h = GetToolbarWrapper();
			if (h == IntPtr.Zero)
				return;

			// Ampersands are removed so they show as nothing instead of as mnemonic markers.
			text = text.Replace("&", "");
			if (Module.GetVegasVersion() >= 17)
				text += "  ";	// gross hack to fix cropped text on some systems

			var info = new Win32.TBBUTTONINFO();
			info.cbSize = (uint)Marshal.SizeOf(info);
			info.dwMask = Win32.TBIF_TEXT;
			info.pszText = Marshal.StringToHGlobalUni(text);

			// The struct is pinned so its address stays fixed during the synchronous send; the
			// string buffer is freed only after the send.
			GCHandle pinned = GCHandle.Alloc(info, GCHandleType.Pinned);
			SafeNativeMethods.SendMessage(h, Win32.TB_SETBUTTONINFOW, new IntPtr(ButtonId), pinned.AddrOfPinnedObject());
			pinned.Free();

			Marshal.FreeHGlobal(info.pszText);
		}
	}
}
