// The native Graide effect's part, shared by examples/ColorCurvesHost and examples/ColorMatchHost
// (runs on Windows): a Windows Forms window as the parent window, GraideGui.CreateGui with the
// GUI's type name and the stand-in effect, and the child window sized to the client area.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Draverix.Graide.Gui;

class EffectHostForm : Form
{
    readonly string guiTypeName;
    readonly object effect;
    IntPtr gui;

    public EffectHostForm(string guiTypeName, object effect)
    {
        this.guiTypeName = guiTypeName;
        this.effect = effect;
        Text = guiTypeName;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        gui = GraideGui.CreateGui(guiTypeName, Handle, Marshal.GetIUnknownForObject(effect), out int minWidth, out int minHeight);
        MinimumSize = SizeFromClientSize(new Size(minWidth, minHeight));
        OnResize(EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (gui != IntPtr.Zero)
            SafeNativeMethods.SetWindowPos(gui, IntPtr.Zero, 0, 0, ClientSize.Width, ClientSize.Height, (uint)Win32.SWP_NOZORDER);
    }
}
