using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ScriptPortal.Vegas;
using Skins = ScriptPortal.MediaSoftware.Skins;

namespace Draverix.Extensions
{
    /// <summary>Provides the ability to display a popup context menu</summary>
    internal class PopupMenu : Skins.ContextMenu
    {
        // The lowest ID of a command item in the menu
        private const uint firstId = 100;

        // Cached bitmap containing checkmark images
        private static Bitmap checkImage;

        // The number of pixels wide for a checkbox (not including offset from the left)
        private const int checkMarkWidth = 13;

        // The number of pixels to the right that the checkbox is drawn
        private const int checkMarkOffsetX = 2;

        // The number of pixels down from the top that the checkbox is drawn
        private const int checkMarkOffsetY = 2;

        // The number of pixels set aside around the checkbox for the border thickness
        private const int checkMarkBorderThickness = 1;

        // The height of an item in pixels
        private const int itemHeight = 22;

        // The width and height of an image of a rendering checkmark
        private const int checkMarkImageWidth = 18;

        private const int checkMarkImageHeight = 17;

        // The number of pixels that are set aside on the left for the vertical separator
        private const int itemMargin = 17;

        private Color marginColor;
        private Color selectedCheckMarkBorder;
        private Color selectedCheckMarkBackground;
        private Color unselectedCheckMarkBorder;
        private Color unselectedCheckMarkBackground;

        public PopupMenu()
        {
        }

        private void InitColors()
        {
            marginColor = Skins.Skins.Colors.ButtonFace;
            if (Module.GetVegasVersion() >= 15)
            {
                selectedCheckMarkBorder = Skins.Skins.Colors.MenuBackground;
                selectedCheckMarkBackground = Skins.Skins.Colors.MenuBackground;
                unselectedCheckMarkBorder = Skins.Skins.Colors.MenuBackground;
                unselectedCheckMarkBackground = Skins.Skins.Colors.ButtonFace;
            }
            else
            {
                selectedCheckMarkBorder = Skins.Skins.Colors.Highlight;
                selectedCheckMarkBackground = Color.Gray;
                unselectedCheckMarkBorder = Skins.Skins.Colors.Highlight;
                unselectedCheckMarkBackground = Skins.Skins.Colors.MenuBackground;
            }
        }

        // Lazily loads the embedded bitmap containing checkmark images
        // if it has not already been loaded
        private void LoadCheckImage()
        {
            if (checkImage != null)
                return;

            try
            {
                IntPtr hModule = SafeNativeMethods.GetModuleHandle(null);
                // If resource 404 is absent, resource 1104 is tried instead. Any failure below
                // lands in the catch, so the menu is drawn without check images.
                IntPtr hResInfo = SafeNativeMethods.FindResource(hModule, new IntPtr(404), new IntPtr(32));
                if (hResInfo == IntPtr.Zero)
                {
                    hResInfo = SafeNativeMethods.FindResource(hModule, new IntPtr(1104), new IntPtr(32));
                }
                uint imageSize = SafeNativeMethods.SizeofResource(hModule, hResInfo);
                IntPtr hResLoad = SafeNativeMethods.LoadResource(hModule, hResInfo);
                IntPtr hResLock = SafeNativeMethods.LockResource(hResLoad);
                byte[] img = new byte[imageSize];
                Marshal.Copy(hResLock, img, 0, (Int32)imageSize);

                checkImage = (Bitmap)Image.FromStream(new MemoryStream(img));

                // Brighten the menu according to trial and error with Photoshop
                if (Module.GetVegasVersion() < 15)
                {
                    for (Int32 x = 0; x < checkImage.Width; x++)
                    {
                        // Only the top strip of checkMarkImageHeight rows is brightened, since
                        // that is the part DrawItem reads from.
                        for (Int32 y = 0; y < Math.Min(checkMarkImageHeight, checkImage.Height); y++)
                        {
                            Color c = checkImage.GetPixel(x, y);
                            if (c.A > 0)
                            {
                                // Each channel grows by a fixed share of its own value and is
                                // capped at 255; e.g. R 200 becomes 200 + 200*36/255 = 228. Fully
                                // transparent pixels are left unchanged.
                                c = Color.FromArgb(c.A, Math.Min(255, c.R + ((c.R * 36) / 255)), Math.Min(255, c.G + ((c.G * 55) / 255)), Math.Min(255, c.B + ((c.B * 77) / 255)));
                                checkImage.SetPixel(x, y, c);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bitmap that failed partway through brightening is dropped, so a later Show
                // retries the load rather than using a half-processed image.
                if (checkImage != null)
                {
                    checkImage.Dispose();
                    checkImage = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // checkImage is static and shared by every PopupMenu, so disposing one menu clears it
            // for all; the next Show reloads it.
            if (disposing && checkImage != null)
            {
                checkImage.Dispose();
                checkImage = null;
            }
        }

        // Handles drawing a particular item. Returns false if it doesn't handle the
        // specified menu item
        public bool DrawItem(IntPtr window, IntPtr lParam)
        {
            Win32.DRAWITEMSTRUCT di = (Win32.DRAWITEMSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.DRAWITEMSTRUCT));
            // Only IDs in [firstId, firstId + item count) belong to this menu. Other owner-drawn
            // items are left to the caller.
            if (di.itemID < firstId || di.itemID >= firstId + this.MenuItems.Count)
                return false;
            Int32 index = (int)di.itemID - (int)firstId;

            DrawItemState state = DrawItemState.None;
            DrawItemEventArgs e;
            if ((di.itemState & (uint)Win32.OwnerDrawItemStates.Selected) != 0)
                state |= DrawItemState.Selected;

            if ((di.itemState & (uint)Win32.OwnerDrawItemStates.Disabled) != 0)
                state |= DrawItemState.Disabled;

            e = new DrawItemEventArgs(Graphics.FromHdc(di.hDC), null, (Rectangle)di.rcItem, index, state);

            MenuItem item = this.MenuItems[index];

            // Colours are re-read on every draw so the menu follows the current skin.
            InitColors();

            Color textColor = Skins.Skins.Colors.MenuText;
            if ((state & DrawItemState.Selected) != 0)
                textColor = Skins.Skins.Colors.HighlightText;

            using (SolidBrush backgroundBrush = new SolidBrush(Skins.Skins.Colors.MenuBackground))
                e.Graphics.FillRectangle(backgroundBrush, (Rectangle)di.rcItem);

            using (SolidBrush marginBrush = new SolidBrush(marginColor))
                e.Graphics.FillRectangle(marginBrush, di.rcItem.X, di.rcItem.Y, itemMargin, di.rcItem.Height);

            if ((state & DrawItemState.Selected) != 0)
            {
                using (SolidBrush selectedBrush = new SolidBrush(Skins.Skins.Colors.Highlight))
                    e.Graphics.FillRectangle(selectedBrush, (Rectangle)di.rcItem);
            }

            // Draw the text
            Rectangle textRect = (Rectangle)di.rcItem;
            textRect.X += itemMargin;
            TextRenderer.DrawText(e.Graphics, item.Text, SystemInformation.MenuFont,
                                textRect, textColor, TextFormatFlags.VerticalCenter);

            // Draw the checkmark box, if necessary
            if (item.RadioCheck || item.Checked)
            {
                int x = di.rcItem.Left;
                int y = di.rcItem.Top;

                Color backgroundColor = unselectedCheckMarkBackground;
                Color borderColor = unselectedCheckMarkBorder;

                if ((state & DrawItemState.Selected) != 0)
                {
                    backgroundColor = selectedCheckMarkBackground;
                    borderColor = selectedCheckMarkBorder;
                }
                // Leaves 2 pixels above and below so that the box fits inside the item.
                int checkMarkHeight = di.rcItem.Height - 4;
                Rectangle checkRect = new Rectangle(
                                                x + checkMarkOffsetX,
                                                y + checkMarkOffsetY,
                                                checkMarkWidth,
                                                checkMarkHeight);

                // The border rectangle is one pixel larger on the top and left only, because
                // DrawRectangle already extends one pixel past Width and Height on the right and
                // bottom.
                Rectangle checkBorder = new Rectangle(checkRect.X - 1, checkRect.Y - 1,
                    checkRect.Width + 1, checkRect.Height + 1);

                using (Brush backBrush = new SolidBrush(backgroundColor))
                    e.Graphics.FillRectangle(backBrush, checkRect);

                using (Pen borderPen = new Pen(borderColor))
                    e.Graphics.DrawRectangle(borderPen, checkBorder);

                // Centres the 18x17 glyph on the box; e.g. with a 22-pixel item the box is 13x18,
                // so the glyph starts 2 left of the box (6 - 9 = -3 + ... rounded) and is clipped
                // by the intersect below.
                Rectangle imageRect = new Rectangle(checkRect.X + (checkMarkWidth / 2) - (checkMarkImageWidth / 2), checkRect.Y + (checkMarkHeight / 2) - (checkMarkImageHeight / 2), checkMarkImageWidth, checkMarkImageHeight);

                Rectangle imageIntersect = Rectangle.Intersect(imageRect, checkRect);

                if (checkImage != null)
                    e.Graphics.DrawImage(checkImage,
                        imageIntersect,
                        new Rectangle(imageIntersect.X - imageRect.X + (item.RadioCheck ? checkMarkImageWidth : 0), imageIntersect.Y - imageRect.Y, imageIntersect.Width, imageIntersect.Height),
                        GraphicsUnit.Pixel);
            }

            e.Graphics.Dispose();
            return true;
        }


        // Handles measuring an item. Returns false if it doesn't handle the
        // specified menu item.
        public bool MeasureItem(IntPtr window, IntPtr lParam)
        {
            Win32.MEASUREITEMSTRUCT mi = (Win32.MEASUREITEMSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.MEASUREITEMSTRUCT));
            // As in DrawItem, IDs outside this menu's range are left to the caller.
            if (mi.itemID < firstId || mi.itemID >= firstId + this.MenuItems.Count)
                return false;
            Int32 index = (int)mi.itemID - (int)firstId;

            MeasureItemEventArgs e = new MeasureItemEventArgs(Graphics.FromHwnd(window), index);
            base.MeasureItem(e, this.MenuItems[index]);
            e.Graphics.Dispose();

            // Items are never shorter than itemHeight, which leaves room for the check box.
            e.ItemHeight = Math.Max(e.ItemHeight, itemHeight);

            mi.itemWidth = (uint)e.ItemWidth;
            mi.itemHeight = (uint)e.ItemHeight;
            // The adjusted size is written back into the caller's struct, which is how Windows
            // receives it.
            Marshal.StructureToPtr(mi, lParam, false);
            return true;
        }

        // Show the menu. Function returns the zero-based index of the item that was
        // clicked, or -1 if the menu was canceled. The x and y coordinate, or window
        // rectangle, should be specified in clientspace in relation to the given
        // owner (hWnd) window.
        public Int32 Show(IntPtr ownerHandle, Int32 x, Int32 y)
        {
            LoadCheckImage();
            IntPtr hMenu = SafeNativeMethods.CreatePopupMenu();

            Win32.MENUITEMINFO mii = new Win32.MENUITEMINFO();
            mii.cbSize = (uint)Win32.MENUITEMINFO.sizeOf;
            mii.fMask = (uint)(Win32.MIM.FTYPE | Win32.MIM.ID | Win32.MIM.STATE | Win32.MIM.STRING);
            mii.fType = (uint)Win32.MFT.OWNERDRAW;
            mii.wID = firstId;
            // Each item is inserted by position, and item N receives ID firstId + N. DrawItem and
            // Show depend on that mapping.
            UInt32 position = 1;

            // Popup handlers run before the loop so that they can still change the items, their
            // text or their state.
            OnPopup(new EventArgs());
            foreach (MenuItem item in this.MenuItems)
            {
                mii.fState = 0;
                // An item with the text "-" is disabled so that it cannot be chosen.
                if (!item.Enabled || item.Text == "-")
                    mii.fState |= (uint)(Win32.MFS.DISABLED | Win32.MFS.GRAYED);

                if (item.DefaultItem)
                    mii.fState |= (uint)Win32.MFS.DEFAULT;

                mii.dwTypeData = item.Text;
                SafeNativeMethods.InsertMenuItem(hMenu, position++, true, ref mii);
                mii.wID++;
            }

            // Display the menu and get the ID of the selection
            // TrackPopupMenu expects screen coordinates, so x and y are mapped from the owner's
            // client area.
            System.Drawing.Point screenPoint = new System.Drawing.Point(x, y);
            SafeNativeMethods.ClientToScreen(ownerHandle, ref screenPoint);

            // TPM_RETURNCMD makes the call return the chosen ID directly, with no WM_COMMAND sent.
            // A result of 0 means the menu was cancelled, which is safe because IDs start at 100.
            UInt32 id = SafeNativeMethods.TrackPopupMenu(hMenu, (uint)Win32.TrackPopupMenuFlags.TPM_RETURNCMD, screenPoint.X, screenPoint.Y, 0, ownerHandle, IntPtr.Zero);
            SafeNativeMethods.DestroyMenu(hMenu);

            if (id == 0)
                return -1;

            Int32 index = (Int32)(id - firstId);
            // The click handler runs after the native menu has been destroyed.
            MenuItems[index].PerformClick();

            return index;
        }
    }
}
