/*
 * Declares the COM contracts between this GUI and the native effect. IColorMatchEffect reads and
 * writes strength, shadows, highlights, integer modes, and per-slot areas and images.
 * IColorMatchGui is the object handed to the effect for image retrieval. Every method keeps
 * PreserveSig, so native return values arrive directly instead of being turned into exceptions.
 */
using System;
using System.Runtime.InteropServices;


namespace Draverix.Graide.ColorMatch.Gui {

	delegate void CaptureCallbackDelegate(IntPtr data, Int32 width, Int32 height, Int32 stride, IntPtr args);
	delegate void ParameterChangedHandler(object sender, ParameterChangedEventArgs e);


	/// <summary>
	/// Provides parameter getters and setters and mode switches for the corresponding effect.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("C6DE3921-5CA9-4c60-A964-153D53294428")]
	interface IColorMatchEffect {

		/// <summary>
		/// The GUI passes itself as IColorMatchGui. That type declares only SetImage, so pixels
		/// sent back through it arrive there.
		/// </summary>
		[PreserveSig]
		bool CaptureImage(IColorMatchGui callback, Int32 slot);

		/// <summary>
		/// Returns eight floats as four x/y corner pairs for the given slot.
		/// </summary>
		[PreserveSig]
		void GetArea(Int32 slot, out Single x0, out Single y0, out Single x1, out Single y1, out Single x2, out Single y2, out Single x3, out Single y3);

		[PreserveSig]
		Single GetHighlights();

		[PreserveSig]
		bool GetImage(IColorMatchGui callback, Int32 slot);

		[PreserveSig]
		Int32 GetMode(Int32 key);

		[PreserveSig]
		Single GetShadows();

		[PreserveSig]
		Single GetStrength();

		[PreserveSig]
		bool HasData(Int32 slot);

		[PreserveSig]
		void OnGuiClosed();

		[PreserveSig]
		void SetArea(Int32 slot, Single x0, Single y0, Single x1, Single y1, Single x2, Single y2, Single x3, Single y3);

		[PreserveSig]
		void SetHighlights(Single highlights);

		/// <summary>
		/// data points to raw pixels, and stride is the row pitch. filename is marshalled as a
		/// UTF-16 wide string.
		/// </summary>
		[PreserveSig]
		void SetImage(Int32 slot, IntPtr data, Int32 width, Int32 height, Int32 stride, Single pixelAspect, [In, MarshalAs(UnmanagedType.LPWStr)] string filename);

		[PreserveSig]
		void SetMode(Int32 key, Int32 value);

		[PreserveSig]
		void SetShadows(Single shadows);

		[PreserveSig]
		void SetStrength(Single strength);
	}


	/// <summary>
	/// The GUID must match the one the native side registers for this interface. It is
	/// IUnknown-based, with no IDispatch.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("7FE4382D-9401-4b3c-8C15-21C3436D2A99")]
	interface IColorMatchGui {

		[PreserveSig]
		void SetImage(Int32 slot, IntPtr data, Int32 width, Int32 height, Int32 stride, Single pixelAspect, Int32 field, [MarshalAs(UnmanagedType.LPWStr)] string filename);
	}


	/// <summary>
	/// Members take the implicit values 0 to 3 in declared order, so reordering them changes their
	/// numbers.
	/// </summary>
	enum ParameterChangedReason {
		Load,
		Capture,
		Replace,
		Save
	}
}
