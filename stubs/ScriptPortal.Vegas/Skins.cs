// Stand-in for the Vegas Pro skin API (ScriptPortal.MediaSoftware.Skins): the host's colours and its
// owner-drawn context menu base.
using System.Drawing;
using System.Windows.Forms;

namespace ScriptPortal.MediaSoftware.Skins
{
    public static class Skins
    {
        public static class Colors
        {
            public static Color ButtonFace => SystemColors.Control;
            public static Color MenuBackground => SystemColors.Menu;
            public static Color Highlight => SystemColors.Highlight;
            public static Color MenuText => SystemColors.MenuText;
            public static Color HighlightText => SystemColors.HighlightText;
        }
    }

    public class ContextMenu : System.Windows.Forms.ContextMenu
    {
        /// <summary>
        /// Measures a menu item's text in the menu font.
        /// </summary>
        public void MeasureItem(MeasureItemEventArgs e, MenuItem item)
        {
            Size size = TextRenderer.MeasureText(e.Graphics, item.Text, SystemInformation.MenuFont);
            e.ItemWidth = size.Width + SystemInformation.MenuCheckSize.Width * 2;
            e.ItemHeight = System.Math.Max(size.Height, SystemInformation.MenuHeight);
        }
    }
}
