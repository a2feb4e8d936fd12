// Stand-in for the native Graide Color Curves effect, which hands itself to the GUI as
// IColorCurvesEffect (and IRegistration, through EffectRegistration). Used by the tests and by
// examples/ColorCurvesHost.
using System;
using System.Collections.Generic;
using System.Linq;
using Draverix.Graide.ColorCurves.Gui;

namespace Draverix.Graide.Effects
{
    /// <summary>
    /// Twelve curves, each a list of nodes sorted by x, with ids that stay with a node while its
    /// index changes. Curves 0..3 map an axis onto itself; the others are relative. Hue runs
    /// 0..2π; Luma/RGB mode shows curves 0..3, HSL mode 3..11.
    /// </summary>
    class ColorCurvesEffect : EffectRegistration, IColorCurvesEffect
    {
        internal class EffectNode
        {
            public int Id, Mode;
            public float X, Y, LeftX, LeftY, RightX, RightY;
        }

        static readonly Axis[,] axes =
        {
            { Axis.Red, Axis.Red }, { Axis.Green, Axis.Green }, { Axis.Blue, Axis.Blue }, { Axis.Luma, Axis.Luma },
            { Axis.Luma, Axis.Hue }, { Axis.Luma, Axis.Saturation }, { Axis.Hue, Axis.Hue }, { Axis.Hue, Axis.Luma },
            { Axis.Hue, Axis.Saturation }, { Axis.Saturation, Axis.Saturation }, { Axis.Saturation, Axis.Luma }, { Axis.Saturation, Axis.Hue },
        };

        readonly List<EffectNode>[] curves = new List<EffectNode>[12];
        readonly bool[] enabled = new bool[12];
        readonly bool[] visible = new bool[12];
        int nextId = 100;
        float strength = 1;
        int mode;
        bool studioRgb;

        public ColorCurvesEffect()
            : base("Graide Color Curves")
        {
            for (int i = 0; i < 12; i++)
            {
                enabled[i] = visible[i] = true;
                ResetCurve(i);
            }
        }

        internal List<EffectNode> Nodes(int curveIndex) => curves[curveIndex];

        public float GetStrength() => strength;
        public int GetMode() => mode;
        public bool IsStudioRgb() => studioRgb;
        public bool IsCurveEnabled(int curveIndex) => enabled[curveIndex];
        public bool IsCurveVisible(int curveIndex) => visible[curveIndex] && (mode == 0 ? curveIndex <= 3 : curveIndex >= 3);
        public int GetNodeCount(int curveIndex) => curves[curveIndex].Count;
        public int GetNodeId(int curveIndex, int nodeIndex) =>
            nodeIndex >= 0 && nodeIndex < curves[curveIndex].Count ? curves[curveIndex][nodeIndex].Id : -1;
        public int GetNodeIndex(int curveIndex, int nodeId) => curves[curveIndex].FindIndex(n => n.Id == nodeId);

        public void GetNodePosition(int curveIndex, int nodeIndex, out float x, out float y)
        {
            x = curves[curveIndex][nodeIndex].X;
            y = curves[curveIndex][nodeIndex].Y;
        }

        public int GetNodeMode(int curveIndex, int nodeIndex) => curves[curveIndex][nodeIndex].Mode;

        public void GetNodeTangent(int curveIndex, int nodeIndex, int tangent, out float dx, out float dy, out float effectiveDx, out float effectiveDy)
        {
            EffectNode node = curves[curveIndex][nodeIndex];
            effectiveDx = dx = tangent == 0 ? node.LeftX : node.RightX;
            effectiveDy = dy = tangent == 0 ? node.LeftY : node.RightY;
        }

        public void SetStrength(float strength) => this.strength = strength;
        public void SetMode(int mode) => this.mode = mode;
        public void SetStudioRgb(bool value) => studioRgb = value;
        public void EnableCurve(int curveIndex, bool enabled) => this.enabled[curveIndex] = enabled;

        public bool SetCurveVisible(int curveIndex, bool visible)
        {
            this.visible[curveIndex] = visible;
            return true;
        }

        public int SetNodePosition(int curveIndex, int nodeIndex, float x, float y)
        {
            EffectNode node = curves[curveIndex][nodeIndex];
            node.X = x;
            node.Y = y;
            Sort(curveIndex);
            return curves[curveIndex].IndexOf(node);
        }

        public void SetNodeMode(int curveIndex, int nodeIndex, int mode) => curves[curveIndex][nodeIndex].Mode = mode;

        public void SetNodeTangent(int curveIndex, int nodeIndex, int tangent, float dx, float dy, bool keepAligned)
        {
            EffectNode node = curves[curveIndex][nodeIndex];
            float otherLength = (float)Math.Sqrt(tangent == 0 ? node.RightX * node.RightX + node.RightY * node.RightY : node.LeftX * node.LeftX + node.LeftY * node.LeftY);
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (tangent == 0) { node.LeftX = dx; node.LeftY = dy; } else { node.RightX = dx; node.RightY = dy; }
            if (keepAligned && length > 0)
            {
                // The opposite tangent turns to point the other way and keeps its length.
                float ox = -dx / length * otherLength, oy = -dy / length * otherLength;
                if (tangent == 0) { node.RightX = ox; node.RightY = oy; } else { node.LeftX = ox; node.LeftY = oy; }
            }
        }

        public int InsertNode(int curveIndex, float x, float y, out int nodeIndex, int nodeId, bool adjustNeighbors)
        {
            float range = Range(curveIndex);
            var node = new EffectNode { Id = nodeId >= 0 ? nodeId : nextId++, X = x, Y = y, LeftX = -0.1f * range, RightX = 0.1f * range };
            curves[curveIndex].Add(node);
            Sort(curveIndex);
            nodeIndex = curves[curveIndex].IndexOf(node);
            return node.Id;
        }

        public void DeleteNode(int curveIndex, int nodeIndex) => curves[curveIndex].RemoveAt(nodeIndex);

        public void ResetCurve(int curveIndex)
        {
            float end = IsCurveRelative(curveIndex) ? 0 : 1, range = Range(curveIndex);
            curves[curveIndex] = new List<EffectNode>
            {
                new EffectNode { Id = nextId++, X = 0, Y = 0, LeftX = -0.1f * range, RightX = 0.1f * range },
                new EffectNode { Id = nextId++, X = range, Y = end, LeftX = -0.1f * range, RightX = 0.1f * range },
            };
        }

        public int FindNodeIndex(int curveIndex, float x) => curves[curveIndex].FindLastIndex(n => n.X <= x);

        public void GetCurveAxes(int curveIndex, out int inputAxis, out int outputAxis)
        {
            inputAxis = (int)axes[curveIndex, 0];
            outputAxis = (int)axes[curveIndex, 1];
        }

        public float GetCurveValue(int curveIndex, float x)
        {
            List<EffectNode> nodes = curves[curveIndex];
            if (nodes.Count == 1)
                return nodes[0].Y;
            int i = Math.Max(0, Math.Min(FindNodeIndex(curveIndex, x), nodes.Count - 2));
            EffectNode a = nodes[i], b = nodes[i + 1];
            return a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
        }

        public void GetCurveTangent(int curveIndex, float x, int tangent, out float dx, out float dy)
        {
            dx = 0.1f;
            dy = GetCurveValue(curveIndex, x + 0.1f) - GetCurveValue(curveIndex, x);
        }

        public bool IsCurveRelative(int curveIndex) => curveIndex >= 4;

        public void Transform(int r, int g, int b, out float hue, out float saturation, out float luma)
        {
            // Hexcone hue in radians, HSL saturation and Rec. 601 luma.
            float red = r / 255f, green = g / 255f, blue = b / 255f;
            float max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue)), chroma = max - min;
            float sector = chroma == 0 ? 0 : max == red ? (green - blue) / chroma : max == green ? (blue - red) / chroma + 2 : (red - green) / chroma + 4;
            hue = (float)((sector < 0 ? sector + 6 : sector) * Math.PI / 3);
            saturation = chroma == 0 ? 0 : chroma / (1 - Math.Abs(max + min - 1));
            luma = 0.299f * red + 0.587f * green + 0.114f * blue;
        }

        // Hue inputs run 0..2π, every other input 0..1.
        float Range(int curveIndex) => axes[curveIndex, 0] == Axis.Hue ? (float)(2 * Math.PI) : 1;

        void Sort(int curveIndex)
        {
            List<EffectNode> sorted = curves[curveIndex].OrderBy(n => n.X).ToList();
            curves[curveIndex].Clear();
            curves[curveIndex].AddRange(sorted);
        }
    }
}
