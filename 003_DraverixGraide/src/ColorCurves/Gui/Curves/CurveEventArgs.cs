/*
 * Event data carrying the Curve the event concerns, fixed once constructed.
 */
using System;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    internal class CurveEventArgs : EventArgs
    {
        public CurveEventArgs(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; private set; }
    }
}
