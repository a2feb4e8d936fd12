// Stand-in for the native Graide Color Match effect, which hands itself to the GUI as
// IColorMatchEffect (and IRegistration, through EffectRegistration). Used by
// examples/ColorMatchHost. It keeps what the GUI sets; there is no video here, so nothing is
// captured.
using System;
using System.Runtime.InteropServices;
using Draverix.Graide.ColorMatch.Gui;

namespace Draverix.Graide.Effects
{
    class ColorMatchEffect : EffectRegistration, IColorMatchEffect
    {
        /// <summary>
        /// A slot's picture (Bgra32 rows of stride bytes) and its area, corners 0..1 on each axis.
        /// </summary>
        class Slot
        {
            public byte[] Pixels;
            public int Width, Height, Stride;
            public float PixelAspect;
            public string Filename;
            public float[] X = { 0, 1, 1, 0 };
            public float[] Y = { 0, 0, 1, 1 };
        }

        readonly Slot[] slots = { new Slot(), new Slot() };
        readonly int[] modes = new int[3];
        float strength = 1, shadows, highlights;

        public ColorMatchEffect()
            : base("Graide Color Match")
        {
        }

        /// <summary>
        /// Starting or cancelling a capture: no frame can be had, so none is captured.
        /// </summary>
        public bool CaptureImage(IColorMatchGui callback, int slot) => false;

        public void GetArea(int slot, out float x0, out float y0, out float x1, out float y1, out float x2, out float y2, out float x3, out float y3)
        {
            Slot s = slots[slot];
            x0 = s.X[0]; y0 = s.Y[0]; x1 = s.X[1]; y1 = s.Y[1]; x2 = s.X[2]; y2 = s.Y[2]; x3 = s.X[3]; y3 = s.Y[3];
        }

        public float GetHighlights() => highlights;

        /// <summary>
        /// Hands the kept picture back to the GUI; the pixels stay pinned for the call.
        /// </summary>
        public bool GetImage(IColorMatchGui callback, int slot)
        {
            Slot s = slots[slot];
            if (s.Pixels == null)
                return false;
            GCHandle handle = GCHandle.Alloc(s.Pixels, GCHandleType.Pinned);
            try
            {
                callback.SetImage(slot, handle.AddrOfPinnedObject(), s.Width, s.Height, s.Stride, s.PixelAspect, 0, s.Filename);
            }
            finally
            {
                handle.Free();
            }
            return true;
        }

        public int GetMode(int key) => modes[key];
        public float GetShadows() => shadows;
        public float GetStrength() => strength;
        public bool HasData(int slot) => slots[slot].Pixels != null;

        public void OnGuiClosed()
        {
        }

        public void SetArea(int slot, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
        {
            slots[slot].X = new[] { x0, x1, x2, x3 };
            slots[slot].Y = new[] { y0, y1, y2, y3 };
        }

        public void SetHighlights(float highlights) => this.highlights = highlights;

        /// <summary>
        /// Copies the pixels, which the GUI frees after the call; a null pointer (after a save)
        /// only renames the kept picture.
        /// </summary>
        public void SetImage(int slot, IntPtr data, int width, int height, int stride, float pixelAspect, string filename)
        {
            Slot s = slots[slot];
            s.Filename = filename;
            if (data == IntPtr.Zero)
                return;
            s.Pixels = new byte[stride * height];
            Marshal.Copy(data, s.Pixels, 0, s.Pixels.Length);
            s.Width = width;
            s.Height = height;
            s.Stride = stride;
            s.PixelAspect = pixelAspect;
        }

        public void SetMode(int key, int value) => modes[key] = value;
        public void SetShadows(float shadows) => this.shadows = shadows;
        public void SetStrength(float strength) => this.strength = strength;
    }
}
