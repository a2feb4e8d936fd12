namespace Draverix.Extensions
{
    /// <summary>
    /// Window messages handled by the main window hook.
    /// </summary>
    internal enum WindowsMessage : uint
    {
        WM_ACTIVATE = 0x0006,
    }
}
