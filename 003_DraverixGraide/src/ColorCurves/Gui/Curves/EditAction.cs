namespace Draverix.Graide.ColorCurves.Gui.Curves
{
    /// <summary>
    /// One undoable edit. Do is also the redo; it returns false when nothing changed, and the
    /// manager then records nothing.
    /// </summary>
    internal abstract class EditAction
    {
        public abstract bool Do(ICurvesActionHost host);

        public abstract void Undo(ICurvesActionHost host);

        /// <summary>
        /// Set on every action of an undo step except its first, so undo and redo treat the step
        /// as one.
        /// </summary>
        public bool IsPartOfUndoStep { get; set; }
    }
}
