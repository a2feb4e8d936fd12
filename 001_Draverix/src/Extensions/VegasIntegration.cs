using System;
using ScriptPortal.Vegas;

namespace Draverix.Extensions {
  internal class VegasIntegration {
    private event EventHandler<RenderAsDialogEventArgs> renderAsDialogOpenedHandlers;
    public event EventHandler<RenderAsDialogEventArgs> RenderAsDialogOpened {
      add {
        // Only install hook into main window when there is a subscriber to RenderAsDialogOpened event
        if (renderAsDialogOpenedHandlers == null) {
          mainWindowSubclass.Message += mainWindowSubclass_Message;
        }
        renderAsDialogOpenedHandlers += value;
      }
      remove {
        renderAsDialogOpenedHandlers -= value;
        // Remove hook when there are no subscribers to RenderAsDialogOpened event
        if (renderAsDialogOpenedHandlers == null) {
          mainWindowSubclass.Message -= mainWindowSubclass_Message;
        }
      }
    }

    /// <summary>
    /// Window was opened that looks like it might be a dialog.
    /// Check if window handle is a dialog, and if it is, finish
    /// initializing the dialog.
    /// </summary>
    private void mainWindowSubclass_Message(object sender, WindowProcEventArgs e) {
      // Copies the handler list so that a subscriber removed during the call cannot make it null
      // halfway through.
      EventHandler<RenderAsDialogEventArgs> handlers = renderAsDialogOpenedHandlers;
      if (handlers == null) return;
      // Deactivation of the main window, where LParam is the window being activated, is treated as
      // a candidate for a newly opened dialog.
      if (e.Message == (uint)WindowsMessage.WM_ACTIVATE && Win32.LOWORD(e.WParam) == 0 && e.LParam != IntPtr.Zero) {
        // Skips the dialog already being tracked, so re-activating it does not raise the event a
        // second time.
        if (currentRenderAsDialogInterface != null && e.LParam == currentRenderAsDialogInterface.Handle) return;
        RenderAsDialogInterface dialogInterface = new RenderAsDialogInterface(e.LParam);
        if (dialogInterface.DialogWindow != null || dialogInterface.DialogForm != null) {
          if (currentRenderAsDialogInterface != null) {
            // Only one dialog is tracked at a time. The previous one is unhooked so its later
            // close does not clear the new one.
            currentRenderAsDialogInterface.Closed -= RenderAsDialog_Closed;
          }
          currentRenderAsDialogInterface = dialogInterface;
          dialogInterface.Closed += RenderAsDialog_Closed;
          handlers(this, new RenderAsDialogEventArgs(dialogInterface));
        }
      }
    }

    private void RenderAsDialog_Closed(object sender, EventArgs e) {
      if (currentRenderAsDialogInterface != null) {
        // The sender is the RenderAsDialogInterface itself, which raises Closed with itself.
        if (sender == currentRenderAsDialogInterface) {
          currentRenderAsDialogInterface.Closed -= RenderAsDialog_Closed;
          currentRenderAsDialogInterface = null;
        }
      }
    }

    WindowSubclass mainWindowSubclass = new WindowSubclass();
    RenderAsDialogInterface currentRenderAsDialogInterface;

    public VegasIntegration() {
      if (Module.Vegas.MainWindow != null) {
        HookMainWindow();
      } else {
        // Window is not yet created, wait until app is initialized
        Module.Vegas.AppInitialized += vegas_AppInitialized;
      }
    }

    /// <summary>
    /// Raised once the main window has been subclassed. Handlers added after that point are never
    /// called.
    /// </summary>
    private event EventHandler init;
    public event EventHandler Init {
      add {
        init += value;
      }
      remove {
        init -= value;
      }
    }

    public event WindowProcEventHandler Message {
      add {
        mainWindowSubclass.Message += value;
      }
      remove {
        mainWindowSubclass.Message -= value;
      }
    }

    void HookMainWindow() {
      mainWindowSubclass.SubclassWindow(Module.Vegas.MainWindow.Handle);
      init?.Invoke(this, EventArgs.Empty);
    }

    private void vegas_AppInitialized(object sender, EventArgs e) {
      HookMainWindow();
      Module.Vegas.AppInitialized -= vegas_AppInitialized;
    }
  }
}
