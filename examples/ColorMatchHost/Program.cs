using System;
using System.Windows.Forms;
using Draverix.Graide.Effects;

/// <summary>
/// Does what the native Color Match effect does with its GUI: a parent window, then
/// GraideGui.CreateGui with the stand-in effect.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new EffectHostForm("Draverix.Graide.ColorMatch.Gui.ColorMatchGui", new ColorMatchEffect()));
    }
}
