/*
 * Holds six colour components, indexed by axis: red, green and blue in slots 0 to 2, and
 * luminosity, hue and saturation in slots 3 to 5. A colour can be built from a WPF colour via the
 * effect's transform, from raw values, or from an average together with per-axis minimum and
 * maximum values. The minimum and maximum getters fall back to the single value when no range was
 * given.
 */
using System;

namespace Draverix.Graide.ColorCurves.Gui
{
	internal class MultiColor
	{
		private float[] minValues, maxValues;
		private float[] values = new float[6];

		public MultiColor(System.Windows.Media.Color color, IColorCurvesEffect effect)
		{
			// Feed normalized sRGB components into RGB.
			values[0] = color.R/255F;
			values[1] = color.G/255F;
			values[2] = color.B/255F;
			// Transform and feed HSL
			float hue, saturation, luminosity;
			// The transform receives the raw 0 to 255 bytes, not the normalised values.
			effect.Transform(color.R, color.G, color.B, out hue, out saturation, out luminosity);
			// The indexer reads `values[(int)axis]`, so the order of these slots must match the
			// numbering of the `Axis` enum.
			values[3] = luminosity;
			values[4] = hue;
			values[5] = saturation;
		}

		public MultiColor(float[] values)
		{
			// The values are copied, so later changes to the caller's array have no effect here.
			// If the source array has fewer than six elements, `Array.Copy` throws.
			Array.Copy(values, this.values, 6);
		}

		public MultiColor(float[] averageValues, float[] minValues, float[] maxValues)
		{
			Array.Copy(averageValues, values, 6);
			this.minValues = new float[6];
			Array.Copy(minValues, this.minValues, 6);
			this.maxValues = new float[6];
			Array.Copy(maxValues, this.maxValues, 6);
		}

		public float this[Axis axis]
		{
			get
			{
				return values[(int) axis];
			}
		}

		public float GetMinimum(Axis axis)
		{
			if (minValues != null)
			{
				return minValues[(int) axis];
			}
			return values[(int) axis];
		}

		public float GetMaximum(Axis axis)
		{
			if (maxValues != null)
			{
				return maxValues[(int) axis];
			}
			return values[(int) axis];
		}

		public bool IsRange
		{
			get
			{
				// The range constructor is the only one that fills `minValues`, so `IsRange` is
				// true only for colours built from a range.
				return minValues != null;
			}
		}
	}
}
