/*
 * COM interface, identified by its Guid and derived from IUnknown, through which the GUI reads and
 * edits the curves effect. It covers strength, mode, curve enable and visibility state, and each
 * curve's nodes with their positions, modes and tangents. PreserveSig makes each native return
 * value the method's result instead of turning an HRESULT into an exception. Bools are marshalled
 * as one-byte values. Curves and nodes are addressed by integer index, and GetNodeId and
 * GetNodeIndex convert between a node's index and its id.
 */
using System;
using System.Runtime.InteropServices;

namespace Draverix.Graide.ColorCurves.Gui
{
    [Guid("C8ACFD57-0271-4fda-8E34-91E20DBBC51D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IColorCurvesEffect
    {
        [PreserveSig]
        float GetStrength();

        [PreserveSig]
        int GetMode();

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I1)]
        bool IsStudioRgb();

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I1)]
        bool IsCurveEnabled(int curveIndex);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I1)]
        bool IsCurveVisible(int curveIndex);

        [PreserveSig]
        int GetNodeCount(int curveIndex);

        [PreserveSig]
        int GetNodeId(int curveIndex, int nodeIndex);

        [PreserveSig]
        int GetNodeIndex(int curveIndex, int nodeId);

        [PreserveSig]
        void GetNodePosition(int curveIndex, int nodeIndex,
            out float x, out float y);

        [PreserveSig]
        int GetNodeMode(int curveIndex, int nodeIndex);

        [PreserveSig]
        void GetNodeTangent(int curveIndex, int nodeIndex, int tangent,
            out float dx, out float dy, out float effectiveDx, out float effectiveDy);

        [PreserveSig]
        void SetStrength(float strength);

        [PreserveSig]
        void SetMode(int mode);

        [PreserveSig]
        void SetStudioRgb([MarshalAs(UnmanagedType.I1)]bool value);

        [PreserveSig]
        void EnableCurve(int curveIndex, [MarshalAs(UnmanagedType.I1)]bool enabled);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I1)]
        bool SetCurveVisible(int curveIndex, [MarshalAs(UnmanagedType.I1)]bool visible);

        [PreserveSig]
        int SetNodePosition(int curveIndex, int nodeIndex, float x, float y);

        [PreserveSig]
        void SetNodeMode(int curveIndex, int nodeIndex, int mode);

        [PreserveSig]
        void SetNodeTangent(int curveIndex, int nodeIndex, int tangent, float dx, float dy, [MarshalAs(UnmanagedType.I1)]bool keepAligned);

        /// <summary>
        /// Takes the new node's position and an id for it, and passes back the index where it
        /// landed through nodeIndex.
        /// </summary>
        [PreserveSig]
        int InsertNode(int curveIndex, float x, float y, out int nodeIndex, int nodeId, [MarshalAs(UnmanagedType.I1)]bool adjustNeighbors);

        [PreserveSig]
        void DeleteNode(int curveIndex, int nodeIndex);

        [PreserveSig]
        void ResetCurve(int curveIndex);

        /// <summary>
        /// Returns a node index for a given x on the curve.
        /// </summary>
        [PreserveSig]
        int FindNodeIndex(int curveIndex, float x);

        [PreserveSig]
        void GetCurveAxes(int curveIndex, out int inputAxis, out int outputAxis);

        [PreserveSig]
        float GetCurveValue(int curveIndex, float x);

        [PreserveSig]
        void GetCurveTangent(int curveIndex, float x, int tangent, out float dx, out float dy);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I1)]
        bool IsCurveRelative(int curveIndex);

        /// <summary>
        /// Converts an r, g, b triple into hue, saturation and luma as computed by the effect.
        /// </summary>
        [PreserveSig]
        void Transform(int r, int g, int b, out float hue, out float saturation, out float luma);
    }
}
