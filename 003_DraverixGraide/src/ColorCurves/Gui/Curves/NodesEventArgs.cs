using System;

namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Event data that carries the nodes a change refers to.
    /// </summary>
    internal class NodesEventArgs : EventArgs
    {
        public NodesEventArgs(params Node[] nodes)
        {
            Nodes = nodes;
        }

        public Node[] Nodes { get; private set; }
    }
}
