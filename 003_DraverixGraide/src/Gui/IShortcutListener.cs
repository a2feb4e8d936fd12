/*
 * Receives a shortcut key character and returns a bool result for it.
 */
namespace Draverix.Graide.Gui
{
    public interface IShortcutListener
    {
        bool ProcessShortcut(char key);
    }
}
