/*
 * Names the channels and color properties a curve axis can represent.
 */
namespace Draverix.Graide.ColorCurves.Gui
{
    enum Axis
    {
        Red,
        Green,
        Blue,
        Luma,
        Hue,
        Saturation,
    }
}
