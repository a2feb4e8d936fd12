/*
 * Provides the XAML language for the current culture's two-letter code, read once when the markup
 * loads.
 */
using System.Windows.Markup;

namespace Draverix.Graide.Gui
{
	public class CurrentLanguageExtension : MarkupExtension
	{
		public override object ProvideValue(System.IServiceProvider serviceProvider)
		{
			return XmlLanguage.GetLanguage(Strings.CurrentCulture.TwoLetterISOLanguageName);
		}
	}
}
