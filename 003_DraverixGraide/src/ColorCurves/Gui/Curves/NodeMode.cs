namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// Values are passed to the effect as int, so they must not be renumbered.
    /// </summary>
    enum NodeMode
    {
        Linear = 0,
        Smooth = 1,
        Manual = 2
    }
}
