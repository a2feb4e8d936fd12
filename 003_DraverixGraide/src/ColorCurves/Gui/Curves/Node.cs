/*
 * Represents a single node on a curve, identified by a stable id rather than by its position.
 * Every property first asks the effect for the node's current index from `Id`, and then uses that
 * index to read the node's position, tangents or mode. Equality and hashing are based on the curve
 * and the id. Ordering, by contrast, uses the curve index and then the live node index.
 */
using System;
using System.Linq;
using System.Windows;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
	internal class Node : IComparable<Node>
	{
		public Node(Curve curve, int id)
		{
			Curve = curve;
			Id = id;
		}

		// Equality members

		public override bool Equals(object obj)
		{
			Node node = obj as Node;
			// Equality and hashing use the stable Id, so they hold when nodes are reordered.
			return node != null && Equals(Curve, node.Curve) && node.Id == Id;
		}

		public override int GetHashCode()
		{
			// Multiplying the curve's hash by 11 spreads nodes with the same id across different
			// curves into different hash values.
			return Curve.GetHashCode() * 11 + Id.GetHashCode();
		}

		public int CompareTo(Node other)
		{
			// A null node sorts before every node.
			if (other == null)
			{
				return 1;
			}
			// Unlike equality, this comparison uses the live `Index`, which the effect can change.
			// A sorted list of nodes may therefore become out of order after nodes move.
			int result = Curve.Index - other.Curve.Index;
			return result != 0 ? result : Index - other.Index;
		}

		// Properties

		public Curve Curve { get; private set; }

		public int Id { get; private set; }

		public int Index
		{
			get { return Curve.Effect.GetNodeIndex(Curve.Index, Id); }
		}

		public Point Position
		{
			get
			{
				float x, y;
				Curve.Effect.GetNodePosition(Curve.Index, Index, out x, out y);
				return new Point(x, y);
			}
		}

		public Vector Left
		{
			get
			{
				float lx, ly, llx, lly;
				// Tangent selector 0 is the left side and 1 is the right side. Each call returns a
				// pair of values: `Left` keeps the first pair and `EffectiveLeft` keeps the
				// second.
				Curve.Effect.GetNodeTangent(Curve.Index, Index, 0, out lx, out ly, out llx, out lly);
				return new Vector(lx, ly);
			}
		}

		public Vector EffectiveLeft
		{
			get
			{
				float lx, ly, llx, lly;
				Curve.Effect.GetNodeTangent(Curve.Index, Index, 0, out lx, out ly, out llx, out lly);
				return new Vector(llx, lly);
			}
		}

		public Vector Right
		{
			get
			{
				float rx, ry, rrx, rry;
				Curve.Effect.GetNodeTangent(Curve.Index, Index, 1, out rx, out ry, out rrx, out rry);
				return new Vector(rx, ry);
			}
		}

		public Vector EffectiveRight
		{
			get
			{
				float rx, ry, rrx, rry;
				Curve.Effect.GetNodeTangent(Curve.Index, Index, 1, out rx, out ry, out rrx, out rry);
				return new Vector(rrx, rry);
			}
		}

		public NodeMode Mode
		{
			// The effect reports the mode as an integer, which is cast directly to `NodeMode`.
			get { return (NodeMode) Curve.Effect.GetNodeMode(Curve.Index, Index); }
		}
	}
}
