/*
 * Pixel shader effect that recolors its input using a single Color. One shader instance, loaded
 * from a compiled resource in this assembly, is shared by every effect instance. Color feeds
 * shader constant register 0 and the input brush feeds sampler register 0.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Draverix.Graide.Gui
{
	public class ColorIconEffect : ShaderEffect
	{
		/// <summary>
		/// Static, so the compiled shader is loaded once per process and reused by every instance.
		/// </summary>
		private static PixelShader pixelShader = new PixelShader() { UriSource = Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Resources/ColorIcon.cso") };

		public static readonly DependencyProperty InputProperty =
			RegisterPixelShaderSamplerProperty("Input", typeof(ColorIconEffect), 0);
		public static readonly DependencyProperty ColorProperty =
			DependencyProperty.Register(nameof(Color), typeof(Color), typeof(ColorIconEffect),
				new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));


		public ColorIconEffect()
		{
			PixelShader = pixelShader;
			// Tells WPF to write the texture-coordinate derivatives into shader register 4.
			DdxUvDdyUvRegisterIndex = 4;
			// Pushes the current values into the shader once, since callbacks only fire on later
			// changes.
			UpdateShaderValue(InputProperty);
			UpdateShaderValue(ColorProperty);
		}

		public ColorIconEffect(Color color)
			: this()
		{
			Color = color;
		}


		public Brush Input
		{
			get { return (Brush)GetValue(InputProperty); }
			set { SetValue(InputProperty, value); }
		}

		public Color Color
		{
			get { return (Color)GetValue(ColorProperty); }
			set { SetValue(ColorProperty, value); }
		}
	}
}
