using System;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    /// Event data for an event handler expecting information about the
    /// average average, minimum and maximum value of a clicked block.
    /// </summary>
    class ColorPickEventArgs : EventArgs
    {
        /// <summary>
        /// Copies the first six entries of each array into arrays owned by this instance, so later
        /// changes to the caller's arrays are not seen. Each argument must hold at least six
        /// values.
        /// </summary>
        public ColorPickEventArgs(float[] averageValues, float[] minValues, float[] maxValues)
        {
            Array.Copy(averageValues, AverageValues, 6);
            Array.Copy(minValues, MinValues, 6);
            Array.Copy(maxValues, MaxValues, 6);
        }

        public float[] MinValues { get; private set; } = new float[6];

        public float[] MaxValues { get; private set; } = new float[6];

        public float[] AverageValues { get; private set; } = new float[6];
    }
}
