/*
 * Converts a point given relative to a curve into display values and units for both axes. The
 * curve maps the point to raw x and y. The manager turns x into a value and unit for the input
 * axis, and y for the output axis.
 */
using Draverix.Graide.ColorCurves.Gui.Curves;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui
{
    class CurveCoordinates
    {
        public CurveCoordinates(CurvesManager manager, Curve curve, Point relativePosition)
        {
            double x, y;
            curve.MapCurveParameter(relativePosition, out x, out y);

            ValueX = manager.GetDisplayValue(curve.InputAxis, x, false);
            UnitX = manager.GetDisplayUnit(curve.InputAxis);

            ValueY = manager.GetDisplayValue(curve.OutputAxis, y, false);
            UnitY = manager.GetDisplayUnit(curve.OutputAxis);
        }

        public double ValueX { get; private set; }

        public double ValueY { get; private set; }

        public string UnitX { get; private set; }

        public string UnitY { get; private set; }
    }
}
