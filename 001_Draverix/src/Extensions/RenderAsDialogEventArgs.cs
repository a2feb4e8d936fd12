/*
 * Wraps a render-as dialog interface as event data, set once by the constructor and exposed
 * read-only.
 */
using System;
using ScriptPortal.Vegas;
using System.Windows.Forms;

namespace Draverix.Extensions
{
    class RenderAsDialogEventArgs: EventArgs
    {
        public RenderAsDialogEventArgs(RenderAsDialogInterface dialog)
        {
            Dialog = dialog;
        }

        public RenderAsDialogInterface Dialog { get; }
    }
}
