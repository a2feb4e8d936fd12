/*
 * Callbacks a GUI element receives: creation with its HwndSource, reset, and help by uid.
 */
using System.Windows.Interop;

namespace Draverix.Graide.Gui
{
    public interface IGuiVisual
    {
        void OnGuiCreated(HwndSource hwndSource);
        void Reset();
        void ShowHelp(string uid);
    }
}
