/*
 * Declares the handler signature for events carrying WindowProcEventArgs.
 */
namespace Draverix.Extensions
	{
	internal delegate void WindowProcEventHandler(object sender, WindowProcEventArgs e);
	}
