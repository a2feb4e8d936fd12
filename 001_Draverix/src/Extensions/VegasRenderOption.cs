using System;
using ScriptPortal.Vegas;

namespace Draverix.Extensions
{
	/// <summary>
	/// Represents a checkbox option in Vegas' Render As dialog.
	/// </summary>
	class VegasRenderOption
	{
		// Fields
		private bool isChecked;

		// Events
		public event EventHandler Checked;

		// Constructors
		public VegasRenderOption(string name, string label, bool alwaysVisible = false)
		{
			// Name and label must be non-null because ElementName and ToString are built from
			// them.
			if (name     == null) throw new ArgumentNullException("name");
			if (label    == null) throw new ArgumentNullException("label");

			this.Name          = name;
			this.ElementName   = name + "Checkbox";
			this.Label         = label;
			this.AlwaysVisible = alwaysVisible;
			this.IsEnabled     = true;

			// The anonymous handler keeps this option alive and adds it to every Render As dialog
			// opened, with no unsubscribe.
			Module.Integration.RenderAsDialogOpened += delegate (object sender, RenderAsDialogEventArgs e)
				{
					e.Dialog.AddRenderOption(this);
				};
		}

		// Properties

		/// <summary>
		/// Gets whether or not this render option is always visible.
		/// </summary>
		/// <value><c>true</c> if this render option is always visible; otherwise, <c>false</c>.</value>
		public bool AlwaysVisible { get; }

		/// <summary>
		/// Gets or sets whether or not the checkbox is checked.
		/// </summary>
		/// <value><c>true</c> if this the checkbox is checked; otherwise, <c>false</c>.</value>
		public bool IsChecked
		{
			get
			{
				// While a dialog interface is attached, the live checkbox state overwrites the
				// cached value; otherwise the last stored value is returned.
				if (Interface != null)
					isChecked = Interface.IsChecked();
				return isChecked;
			}
			set
			{
				isChecked = value;
				// Checked fires on every assignment, including when the value does not change or
				// is false.
				Checked?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Gets or sets whether or not the checkbox is enabled.
		/// </summary>
		/// <value><c>true</c> if this the checkbox is enabled; otherwise, <c>false</c>.</value>
		public bool IsEnabled { get; set; }

		/// <summary>
		/// Gets the checkbox's label.
		/// </summary>
		/// <value>The checkbox's label.</value>
		public string Label { get; }

		/// <summary>
		/// Gets the checkbox's name.
		/// </summary>
		/// <value>The checkbox's name.</value>
		public string Name { get; }

		/// <summary>
		/// Gets the checkbox's UI element name.
		/// </summary>
		/// <value>The checkbox's UI element name.</value>
		public string ElementName { get; }

		/// <summary>
		/// Gets or sets the <see cref="RenderAsDialogInterface.IRenderOptionInterface"/>
		/// object that references the checkbox.
		/// </summary>
		/// <value>A <see cref="RenderAsDialogInterface.IRenderOptionInterface"/>
		/// object that refernces the checkbox.</value>
		public RenderAsDialogInterface.IRenderOptionInterface Interface { get; set; }

		// Methods

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents this instance.</returns>
		public override string ToString()
		{
			return Label;
		}
	}
}
