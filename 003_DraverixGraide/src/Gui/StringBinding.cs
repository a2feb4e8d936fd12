using System.Windows.Data;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// Convenience class for data binding on a Graide string resource
	/// </summary>
	public class StringBinding : Binding
	{
		/// <summary>
		/// The indexer path "[key]" reads that entry from Strings.BindingSource. When the entry is
		/// null, the key itself is shown.
		/// </summary>
		public StringBinding(string key)
			: base("[" + key + "]")
		{
			Key = key;
			Mode = BindingMode.OneWay;
			Source = Strings.BindingSource;
			TargetNullValue = key;
		}

		public string Key { get; private set; }
	}
}
