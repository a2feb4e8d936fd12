/*
 * Shows a progress window for each render started in Vegas and fills it with the settings captured
 * from the Render As dialog. The constructor subscribes to the render start, progress and finish
 * events and to the dialog-opened event, and Disable removes those handlers and closes any open
 * window. Dialog data waits in currentRenderData until the next RenderStarted consumes it, or goes
 * straight to a window that is still rendering. When the captured data marks a prerender, later
 * RenderStarted events count as more passes of the same job, and their progress and completion are
 * combined in one window.
 */
using System;
using ScriptPortal.Vegas;

namespace Draverix.Extensions.RenderProgress
{
	class RenderProgressExtension : Extension
	{
		private const string extensionName = "RenderProgress";

		RenderProgressWindow window;
		RenderData currentRenderData;
		/// <summary>
		/// prerendersCount counts the passes started for the current prerender job and is zero for
		/// an ordinary render; prerendersFinished counts the passes already finished.
		/// </summary>
		int prerendersCount, prerendersFinished;

		/// <summary>
		/// A weak reference does not stop the Windows Forms dialog from being collected, so
		/// vegas_RenderStarted reads it only if the form is still alive.
		/// </summary>
		WeakReference renderDialogForm;

		public RenderProgressExtension()
		{
			Module.Vegas.RenderStarted += vegas_RenderStarted;
			Module.Vegas.RenderProgress += vegas_RenderProgress;
			Module.Vegas.RenderFinished += vegas_RenderFinished;

			Module.Integration.RenderAsDialogOpened += Integration_RenderAsDialogOpened;
		}

		void Integration_RenderAsDialogOpened(object sender, RenderAsDialogEventArgs e)
		{
			// for WPF dialogs:
			if (e.Dialog.DialogWindow != null)
			{
				e.Dialog.Closed += renderAsDialog_Closed;
			}
			// for Windows Forms dialogs:
			else if (e.Dialog.DialogForm != null)
			{
				renderDialogForm = new WeakReference(e.Dialog.DialogForm);
			}
			// Clearing here stops a render started from this dialog from showing settings captured
			// from an earlier one.
			currentRenderData = null;
		}

		public override bool Disable()
		{
			if (window != null)
			{
				// With CancelOnClose false, the window's Closing handler does not ask to cancel
				// the render.
				window.CancelOnClose = false;
				window.Close();
				window = null;
			}
			Module.Vegas.RenderStarted -= vegas_RenderStarted;
			Module.Vegas.RenderProgress -= vegas_RenderProgress;
			Module.Vegas.RenderFinished -= vegas_RenderFinished;

			Module.Integration.RenderAsDialogOpened -= Integration_RenderAsDialogOpened;

			return true;
		}

		private void renderAsDialog_Closed(object sender, EventArgs e)
		{
			currentRenderData = new RenderData((RenderAsDialogInterface)sender);
			// If rendering has already started, the data goes straight to its window; otherwise,
			// or while the window of an earlier render is still open, it is kept for
			// vegas_RenderStarted.
			if (window != null && !window.IsFinished)
			{
				window.SetRenderData(currentRenderData);
				currentRenderData = null;
			}
		}

		void vegas_RenderFinished(object sender, RenderStatusEventArgs args)
		{
			if (prerendersCount > 0)
			{
				prerendersFinished++;
				// With three passes, only the third RenderFinished ends the window, and then both
				// counters are reset for the next job.
				if (prerendersFinished == prerendersCount)
				{
					window.Finish(args.Status);
					prerendersCount = 0;
					prerendersFinished = 0;
				}
			}
			else
			{
				window.Finish(args.Status);
			}
		}

		void vegas_RenderProgress(object sender, RenderStatusEventArgs args)
		{
			if (prerendersCount > 0)
			{
				// For example, 3 passes with 1 finished and the current one at 40 % gives (100 +
				// 40) / 3 = 46.67, which is rounded to 47.
				double total = (prerendersFinished * 100.0 + args.PercentComplete) / prerendersCount;
				window.Progress((int)(total + 0.5));
			}
			else
			{
				window.Progress(args.PercentComplete);
			}
		}

		void vegas_RenderStarted(object sender, EventArgs e)
		{
			// Later passes of a prerender only raise the count and keep reporting to the existing
			// window.
			if (prerendersCount > 0)
			{
				prerendersCount++;
				return;
			}

			if (window != null)
			{
				window.CancelOnClose = false;
				window.Close();
				window = null;
			}
			if (currentRenderData == null)
			{
				// Forms dialogs give no Closed event here, so their data is built only now from
				// the weakly held form, if it still exists.
				var form = renderDialogForm?.Target as System.Windows.Forms.Form;
				if (form != null)
				{
					currentRenderData = new RenderData(new RenderAsDialogInterface(form));
					renderDialogForm = null;
				}
			}
			if (currentRenderData != null)
			{
				if (currentRenderData.IsPrerender)
				{
					prerendersCount = 1;
					prerendersFinished = 0;
				}
				window = new RenderProgressWindow(currentRenderData);
				currentRenderData = null;
			}
			else
			{
				// Without captured data, a default RenderData is used.
				window = new RenderProgressWindow(new RenderData());
			}
			window.Show();
			window.Start();
		}

		public static object GetRegistryValue(string valueName, object defaultValue)
		{
			return Module.GetRegistryValue(extensionName, valueName, defaultValue);
		}

		public static void SetRegistryValue(string valueName, object value)
		{
			Module.SetRegistryValue(extensionName, valueName, value);
		}
	}
}
