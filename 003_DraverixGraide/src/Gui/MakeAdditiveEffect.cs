/*
 * A pixel-shader effect that runs the compiled shader loaded from the MakeAdditive.cso resource,
 * with Input as sampler register 0.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Draverix.Graide.Gui
{
	public class MakeAdditiveEffect : ShaderEffect
	{
		public static readonly DependencyProperty InputProperty =
			RegisterPixelShaderSamplerProperty("Input", typeof(MakeAdditiveEffect), 0);
		/// <summary>
		/// One static shader object shared by all instances.
		/// </summary>
		private static PixelShader pixelShader = new PixelShader()
			{ UriSource = Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Resources/MakeAdditive.cso") };

		public MakeAdditiveEffect()
		{
			PixelShader = pixelShader;
			// Pushes the current Input to the shader, since no property change has done that yet.
			UpdateShaderValue(InputProperty);
		}

		public Brush Input
		{
			get { return (Brush)GetValue(InputProperty); }
			set { SetValue(InputProperty, value); }
		}
	}
}
