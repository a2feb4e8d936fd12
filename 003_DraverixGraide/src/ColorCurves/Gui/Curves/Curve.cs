/*
 * Wraps one curve of an effect, identified by its index, and answers queries about it by calling
 * the effect. The relative flag and the input and output axes are read once in the constructor and
 * cached, whereas values, tangents, node lookups, enabled state and visibility are fetched from
 * the effect on every call. `MapCurveParameter` converts a point in curve space into input and
 * output parameters, scaling hue axes to radians and re-centring relative outputs.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
	internal class Curve
	{
		public Curve(IColorCurvesEffect effect, int curveIndex)
		{
			Effect = effect;
			Index = curveIndex;
			// Axes and relativity are fixed for the life of this object. If the effect changes
			// them, a new `Curve` must be built.
			IsRelative = effect.IsCurveRelative(curveIndex);
			int inputAxis, outputAxis;
			effect.GetCurveAxes(curveIndex, out inputAxis, out outputAxis);
			InputAxis = (Axis) inputAxis;
			OutputAxis = (Axis) outputAxis;
			Nodes = new NodeCollection(this);
		}

		public int FindNodeIndex(float x)
		{
			return Effect.FindNodeIndex(Index, x);
		}

		public Node GetNodeById(int nodeId)
		{
			// The effect translates the stable node id into the node's current position in the
			// list. A negative result means no node has that id, and the method returns null.
			int nodeIndex = Effect.GetNodeIndex(Index, nodeId);
			if (nodeIndex < 0)
			{
				return null;
			}
			return Nodes[nodeIndex];
		}

		public Vector GetTangent(double x, int tangent)
		{
			float tx, ty;
			Effect.GetCurveTangent(Index, (float) x, tangent, out tx, out ty);
			return new Vector(tx, ty);
		}

		public double GetValue(double x)
		{
			return Effect.GetCurveValue(Index, (float) x);
		}

		#region Mapping

		/// <summary>
		/// When relative, the value is shifted so that 0.5 maps to 0. Non-angle values are then
		/// doubled, so an input of 0 to 1 spans -1 to 1: for example, 0.75 becomes 0.5. Angle
		/// values are instead multiplied by 2π: relative 0.75 becomes 0.25, which becomes π/2.
		/// </summary>
		private static double MapValue(double curvePosition, bool isAngle, bool isRelative)
		{
			if (isRelative)
			{
				curvePosition -= 0.5;
				if (!isAngle)
				{
					curvePosition *= 2;
				}
			}
			if (isAngle)
			{
				return curvePosition*Math.PI*2;
			}
			return curvePosition;
		}

		public static void MapCurveParameter(Point curvePosition, Axis inputAxis, Axis outputAxis, bool isRelative,
		                                     out double inputParameter, out double outputParameter)
		{
			// The input parameter is never treated as relative. Only the output uses `isRelative`.
			inputParameter = MapValue(curvePosition.X, inputAxis == Axis.Hue, false);
			outputParameter = MapValue(curvePosition.Y, outputAxis == Axis.Hue, isRelative);
		}

		public void MapCurveParameter(Point curvePosition, out double inputParameter, out double outputParameter)
		{
			MapCurveParameter(curvePosition, InputAxis, OutputAxis, IsRelative, out inputParameter, out outputParameter);
		}

		#endregion

		// Properties

		public IColorCurvesEffect Effect { get; private set; }

		public int Index { get; private set; }

		public Color Color
		{
			get
			{
				// Red, green and blue input axes each get a fixed tint, and every other axis falls
				// back to mid-gray.
				switch (InputAxis)
				{
					case Axis.Red:
						return Color.FromArgb(0xFF, 189, 40, 40);
					case Axis.Green:
						return Color.FromArgb(0xFF, 1, 117, 1);
					case Axis.Blue:
						return Color.FromArgb(0xFF, 68, 68, 183);
				}
				return Color.FromArgb(0xFF, 128, 128, 128);
			}
		}

		/// <summary>
		/// A hue curve needs only one node, while any other curve needs at least two.
		/// </summary>
		public int MinNodeCount { get { return InputAxis == Axis.Hue ? 1 : 2; } }

		public NodeCollection Nodes { get; private set; }

		public bool IsRelative { get; private set; }

		public Axis InputAxis { get; private set; }

		public Axis OutputAxis { get; private set; }

		public bool IsEnabled { get { return Effect.IsCurveEnabled(Index); } }

		public bool IsVisible { get { return Effect.IsCurveVisible(Index); } }

		// Equality members

		public override bool Equals(object obj)
		{
			Curve curve = obj as Curve;
			// Equality compares only `Index` and ignores `Effect`, so two curves from different
			// effects that share an index count as equal.
			return curve != null && curve.Index == Index;
		}

		public override int GetHashCode()
		{
			return Index.GetHashCode();
		}
	}
}
