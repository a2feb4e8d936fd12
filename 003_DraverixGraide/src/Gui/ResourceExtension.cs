/*
 * A XAML markup extension that turns a resource path in this assembly into an absolute pack URI.
 * It returns the URI in the form the target property needs: its string for string properties, a
 * BitmapImage for image-source properties, and otherwise the Uri itself.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Draverix.Graide.Gui
{
	public class ResourceExtension : MarkupExtension
	{
		public ResourceExtension()
		{
		}

		public ResourceExtension(string path)
		{
			Path = path;
		}

		[ConstructorArgument("path")]
		public string Path { get; set; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			var assembly = Assembly.GetExecutingAssembly();
			var uri = Strings.GetResourceUri(assembly, Path);
			// Resolves the resource URI against the application pack base to make it absolute.
			uri = new Uri(new Uri("pack://application:,,,"), uri);
			// Without a service provider or target information the type is unknown, so the plain
			// Uri is returned.
			if (serviceProvider == null)
				return uri;
			var provider = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
			if (provider == null)
				return uri;
			Type propertyType = null;
			var targetProperty = provider.TargetProperty as DependencyProperty;
			if (targetProperty != null)
				propertyType = targetProperty.PropertyType;
			else propertyType = ((PropertyInfo)provider.TargetProperty).PropertyType;
			if (propertyType == typeof(string))
				return uri.OriginalString;
			if (typeof(ImageSource).IsAssignableFrom(propertyType))
				return new BitmapImage(uri);
			return uri;
		}
	}
}
