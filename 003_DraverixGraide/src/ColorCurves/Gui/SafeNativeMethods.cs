/*
 * Win32 imports for reading a screen pixel: GetDC gets a device context, GetPixel reads a color
 * from it, and the DC is then returned with ReleaseDC.
 */
using System;
using System.Runtime.InteropServices;

namespace Draverix.Graide.ColorCurves.Gui
{
    static class SafeNativeMethods
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")]
        public static extern UInt32 GetPixel(IntPtr hDC, Int32 nXPos, Int32 nYPos);
    }
}
