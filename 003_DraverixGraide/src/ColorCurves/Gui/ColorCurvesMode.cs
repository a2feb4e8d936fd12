namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// Values of IColorCurvesEffect.GetMode; the same numbers as Curves.CurvesMode.
    /// </summary>
    static class ColorCurvesMode
    {
        public const int Rgb = (int)Curves.CurvesMode.LumaRGB;
    }
}
