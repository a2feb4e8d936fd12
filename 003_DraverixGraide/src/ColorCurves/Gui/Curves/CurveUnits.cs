/*
 * Two unit choices for curve values, stored as integers 0 and 1.
 */
namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    enum CurveUnits
    {
        Percent = 0,
        Quantized8 = 1,
    }
}
