/*
 * Declares the Win32 message numbers, flags and structure layouts used by the toolbar, menu and
 * subclass code, so that native pointers such as a message's lParam can be marshalled into managed
 * structs. The structs use sequential layout, so their field order must stay as in the Win32
 * headers. The numeric values are those of the Win32 headers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Draverix.Extensions
{
    /// <summary>
    /// Win32 constants, structures and callbacks for the toolbar, menu and subclass code. Its name
    /// hides the shared Graide Win32 inside this namespace, so the member used from there is
    /// forwarded.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// The TB_ and TTM_ numbers lie in the WM_USER range, so each has meaning only for its own
        /// window class; the TTM_ ones go to the tooltip window that TB_GETTOOLTIPS returns, not to
        /// the toolbar.
        /// </summary>
        public const uint WM_DRAWITEM = 0x002B;
        public const uint WM_MEASUREITEM = 0x002C;
        public const uint WM_NOTIFY = 0x004E;
        public const uint WM_NCDESTROY = 0x0082;
        public const uint WM_COMMAND = 0x0111;
        public const uint TB_BUTTONSTRUCTSIZE = 0x041E;
        public const uint TB_GETTOOLTIPS = 0x0423;
        public const uint TB_SETBUTTONINFOW = 0x0440;
        public const uint TB_INSERTBUTTONW = 0x0443;
        public const uint TTM_SETMAXTIPWIDTH = 0x0418;
        public const uint TTM_SETTITLEW = 0x0421;
        /// <summary>
        /// Bit for TBBUTTONINFO.dwMask; with only this bit set, TB_SETBUTTONINFOW changes just the
        /// button text and ignores the other fields.
        /// </summary>
        public const uint TBIF_TEXT = 0x0002;
        /// <summary>
        /// Used with GetWindow to get a window's first child.
        /// </summary>
        public const uint GW_CHILD = 5;
        /// <summary>
        /// Notification codes are negative, and NMHDR.code is an int, so they compare with it
        /// without a cast.
        /// </summary>
        public const int TBN_DROPDOWN = -710;
        public const int TBN_GETINFOTIPW = -719;
        /// <summary>
        /// These are bytes because TBBUTTON.fsState and fsStyle are bytes; styles combine with |,
        /// e.g. BTNS_DROPDOWN | BTNS_AUTOSIZE gives 0x18.
        /// </summary>
        public const byte TBSTATE_ENABLED = 0x04;
        public const byte BTNS_DROPDOWN = 0x08;
        public const byte BTNS_AUTOSIZE = 0x10;
        public const byte BTNS_WHOLEDROPDOWN = 0x80;

        /// <summary>
        /// Mask bits that choose which MENUITEMINFO fields a menu-item call reads or fills; a field
        /// whose bit is missing is ignored.
        /// </summary>
        [Flags]
        public enum MIM : uint
        {
            STATE = 0x0001,
            ID = 0x0002,
            STRING = 0x0040,
            FTYPE = 0x0100,
        }

        public enum MFT : uint
        {
            OWNERDRAW = 0x0100,
        }

        /// <summary>
        /// DISABLED and GRAYED have the same value 0x0003, so a test for one also matches the
        /// other.
        /// </summary>
        [Flags]
        public enum MFS : uint
        {
            DISABLED = 0x0003,
            GRAYED = 0x0003,
            DEFAULT = 0x1000,
        }

        /// <summary>
        /// With TPM_RETURNCMD, TrackPopupMenu returns the chosen command id instead of posting
        /// WM_COMMAND, and returns 0 when nothing was chosen.
        /// </summary>
        [Flags]
        public enum TrackPopupMenuFlags : uint
        {
            TPM_RETURNCMD = 0x0100,
        }

        /// <summary>
        /// Bits of DRAWITEMSTRUCT.itemState.
        /// </summary>
        [Flags]
        public enum OwnerDrawItemStates : uint
        {
            Selected = 0x0001,
            Disabled = 0x0004,
        }

        /// <summary>
        /// Keeps the low 16 bits without sign extension, so the result is always 0 to 65535; e.g.
        /// 0x00020111 gives 0x0111.
        /// </summary>
        public static int LOWORD(IntPtr value)
        {
            return (int)(value.ToInt64() & 0xFFFF);
        }

        public static void MakeDialog(Window window)
        {
            Draverix.Graide.Gui.Win32.MakeDialog(window);
        }

        /// <summary>
        /// Matches the comctl32 window-subclass callback; a delegate handed to native code must
        /// stay referenced for as long as it is registered.
        /// </summary>
        public delegate IntPtr SubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, UIntPtr uIdSubclass, IntPtr dwRefData);

        /// <summary>
        /// Callback of EnumWindows and EnumChildWindows; result is the caller's lParam.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, ref IntPtr result);

        /// <summary>
        /// Right and Bottom are exclusive edges, as in Win32; there is a Height but no Width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int X { get { return Left; } }
            public int Y { get { return Top; } }
            /// <summary>
            /// E.g. Top 20 and Bottom 70 give a Height of 50.
            /// </summary>
            public int Height { get { return Bottom - Top; } }

            /// <summary>
            /// FromLTRB turns the edges into a size, e.g. Left 10, Top 20, Right 110, Bottom 70
            /// gives the Rectangle (10, 20, 100, 50).
            /// </summary>
            public static explicit operator System.Drawing.Rectangle(RECT rect)
            {
                return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        /// <summary>
        /// Read from the lParam of WM_DRAWITEM; hDC and rcItem are the surface and area to paint,
        /// and itemData is the value stored with the item.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DRAWITEMSTRUCT
        {
            public uint CtlType;
            public uint CtlID;
            public uint itemID;
            public uint itemAction;
            public uint itemState;
            public IntPtr hwndItem;
            public IntPtr hDC;
            public RECT rcItem;
            public IntPtr itemData;
        }

        /// <summary>
        /// The WM_MEASUREITEM handler writes itemWidth and itemHeight back into the native struct
        /// before returning.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEASUREITEMSTRUCT
        {
            public uint CtlType;
            public uint CtlID;
            public uint itemID;
            public uint itemWidth;
            public uint itemHeight;
            public IntPtr itemData;
        }

        /// <summary>
        /// CharSet.Unicode marshals dwTypeData as UTF-16, as the W menu functions expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MENUITEMINFO
        {
            public uint cbSize;
            public uint fMask;
            public uint fType;
            public uint fState;
            public uint wID;
            public IntPtr hSubMenu;
            public IntPtr hbmpChecked;
            public IntPtr hbmpUnchecked;
            public IntPtr dwItemData;
            public string dwTypeData;
            public uint cch;
            public IntPtr hbmpItem;

            /// <summary>
            /// Computed once when the type is initialised; it goes into cbSize, which the menu
            /// functions check.
            /// </summary>
            public static readonly int sizeOf = Marshal.SizeOf(typeof(MENUITEMINFO));
        }

        /// <summary>
        /// iString holds either a string index or a text pointer, depending on how the button is
        /// added.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TBBUTTON
        {
            public int iBitmap;
            public int idCommand;
            public byte fsState;
            public byte fsStyle;
            /// <summary>
            /// SizeConst puts six bytes inline in the struct, so the array given here must have
            /// that length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] bReserved;
            public IntPtr dwData;
            public IntPtr iString;
        }

        /// <summary>
        /// pszText is a raw pointer, so the caller allocates the text buffer, keeps it alive during
        /// the call and frees it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TBBUTTONINFO
        {
            public uint cbSize;
            public uint dwMask;
            public int idCommand;
            public int iImage;
            public byte fsState;
            public byte fsStyle;
            public short cx;
            public IntPtr lParam;
            public IntPtr pszText;
            public int cchText;
        }

        /// <summary>
        /// Every notification struct starts with this header, so a WM_NOTIFY lParam can be read as
        /// NMHDR first to check code and then as the larger struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NMHDR
        {
            public IntPtr hwndFrom;
            public IntPtr idFrom;
            public int code;
        }

        /// <summary>
        /// Sent with TBN_DROPDOWN; rcButton is in the toolbar's client coordinates and can be used
        /// to place the drop-down menu.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NMTOOLBAR
        {
            public NMHDR hdr;
            public int iItem;
            public TBBUTTON tbButton;
            public int cchText;
            public IntPtr pszText;
            public RECT rcButton;
        }

        /// <summary>
        /// Sent with TBN_GETINFOTIPW; pszText is a buffer owned by the toolbar that holds
        /// cchTextMax characters, including the terminator, and the handler copies the tip text
        /// into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NMTBGETINFOTIP
        {
            public NMHDR hdr;
            public IntPtr pszText;
            public int cchTextMax;
            public int iItem;
            public IntPtr lParam;
        }
    }
}
