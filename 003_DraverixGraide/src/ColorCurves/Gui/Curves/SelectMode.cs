namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// How a new selection combines with the existing one.
    /// </summary>
    enum SelectMode
    {
        Replace = 0,
        Add = 1,
        Subtract = 2,
        Toggle = 3,
    }
}
