using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Draverix.Extensions
{
	/// <summary>
	/// Event arguments similar to Message that is passed to a WinProc.
	/// </summary>
	class WindowProcEventArgs : EventArgs
	{
		public WindowProcEventArgs(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam)
		{
			this.Handle = hWnd;
			this.Message = uMsg;
			this.WParam = wParam;
			this.LParam = lParam;
		}

		/// <summary>
		/// Gets the Windows handle the event is targeting.
		/// </summary>
		/// <value>The event handle.</value>
		public IntPtr Handle { get; private set; }

		/// <summary>
		/// Gets the message identifier.
		/// </summary>
		/// <value>The message.</value>
		public uint Message { get; private set; }

		/// <summary>
		/// Gets the message WPARAM value.
		/// </summary>
		/// <value>The WPARAM value.</value>
		public IntPtr WParam { get; private set; }

		/// <summary>
		/// Gets the message LPARAM value.
		/// </summary>
		/// <value>The LPARAM value.</value>
		public IntPtr LParam { get; private set; }

		/// <summary>
		/// Gets or sets the result value.
		/// </summary>
		/// <value>The result.</value>
		public IntPtr? Result { get; set; }
	}

	/// <summary>
	/// Allows any managed window to be subclassed for window message inspection.
	/// </summary>
	[PermissionSetAttribute(SecurityAction.LinkDemand, Name = "FullTrust")]
	class WindowSubclass
	{
		/// <summary>
		/// Occurs when a message has been received for the subclassed window.
		/// </summary>
		public event WindowProcEventHandler Message;

		// Collection to prevent this objects from being gc'ed while subclassed.
		private static List<WindowSubclass> activeSubclasses = new List<WindowSubclass>();

		// Object to reference ourselves without creating a circular dependency.
		private struct ThisReference
		{
			public ThisReference(WindowSubclass reference)
			{
				this.reference = reference;
			}

			public WindowSubclass reference;
		}

		/// <summary>
		/// The delegate is held in a field so it is not collected while native code still holds its
		/// pointer.
		/// </summary>
		private Win32.SubclassProc subclassProcDelegate = new Win32.SubclassProc(SubclassProc);

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowSubclass"/> class.
		/// </summary>
		public WindowSubclass()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WindowSubclass"/> class.
		/// </summary>
		/// <param name="windowHandle">A handle to the window to subclass.</param>
		public WindowSubclass(IntPtr windowHandle)
		{
			SubclassWindow(windowHandle);
		}

		/// <summary>
		/// Standard C# WinProc method for the Win32 Common Control SubclassProc.
		/// </summary>
		/// <param name="hWnd">The target window handle.</param>
		/// <param name="uMsg">The message.</param>
		/// <param name="wParam">WPARAM of the message.</param>
		/// <param name="lParam">LPARAM of the message.</param>
		/// <param name="uIdSubclass">The subclass ID.</param>
		/// <param name="dwRefData">Reference data.</param>
		/// <returns>The message return value.</returns>
		static private IntPtr SubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, UIntPtr uIdSubclass, IntPtr dwRefData)
		{
			GCHandle gch = GCHandle.FromIntPtr(dwRefData);
			// The GCHandle wraps a struct holding the instance, so one static proc serves every
			// subclassed window.
			WindowSubclass reference = ((ThisReference)gch.Target).reference;
			WindowProcEventArgs e = new WindowProcEventArgs(hWnd, uMsg, wParam, lParam);

			var handler = reference.Message;
			if (handler != null)
			{
				// Handlers run in subscription order and the first one that sets Result stops the
				// rest.
				foreach (WindowProcEventHandler windowProc in handler.GetInvocationList())
				{
					windowProc(reference, e);
					if (e.Result.HasValue)
						break;
				}
			}

			// If the window is being destroyed then clean up.
			if (uMsg == Win32.WM_NCDESTROY)
			{
				// On WM_NCDESTROY the subclass removes itself, drops its keep-alive entry and
				// frees the handle; dwRefData is invalid after this.
				reference.IsActive = false;
				SafeNativeMethods.RemoveWindowSubclass(hWnd, reference.subclassProcDelegate, uIdSubclass);
				activeSubclasses.Remove(reference);
				gch.Free();
			}

			// If we have a result then use it; otherwise use the default subclass processing.
			return e.Result.HasValue ? e.Result.Value : SafeNativeMethods.DefSubclassProc(hWnd, uMsg, wParam, lParam);
		}

		/// <summary>
		/// Returns false without change if already active or given a zero handle; on failure the
		/// allocated handle is freed so nothing leaks.
		/// </summary>
		public bool SubclassWindow(IntPtr windowHandle)
		{
			if (IsActive || (windowHandle == IntPtr.Zero))
				return false;

			GCHandle gch = GCHandle.Alloc(new ThisReference(this));
			IsActive = SafeNativeMethods.SetWindowSubclass(windowHandle, subclassProcDelegate, UIntPtr.Zero, GCHandle.ToIntPtr(gch));

			// Add ourselves to a collection reference so that we don't get gc'ed while the subclass is still processing.
			if (IsActive)
				activeSubclasses.Add(this);
			else
				gch.Free();

			return IsActive;
		}

		/// <summary>
		/// Gets a value indicating whether this instance is subclassed.
		/// </summary>
		/// <value><c>true</c> if this instance is subclassed; otherwise, <c>false</c>.</value>
		public bool IsActive { get; private set; }
	}
}
