/*
 * Two curve-set modes with fixed integer values 0 and 1, usable through int conversion.
 */
namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    enum CurvesMode
    {
        LumaRGB = 0,
        HSLuma = 1,
    }
}
