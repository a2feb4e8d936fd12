/*
 * Horizontal strip of buttons whose styles depend on their position within the strip. Children
 * declared in XAML go into a private horizontal StackPanel that is the control's Content. Whenever
 * a child is added or removed, or changes visibility, the panel asks the group to restyle. Each
 * run of consecutive visible buttons gets LeftStyle on its first button, MiddleStyle inside and
 * RightStyle on its last. Any other visible element ends the run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// XAML content of the group is routed to Children, which is the inner panel's collection.
	/// </summary>
	[ContentProperty("Children")]
	public class ButtonGroup : ContentControl
	{
		public static readonly DependencyProperty LeftStyleProperty =
			DependencyProperty.Register(nameof(LeftStyle), typeof(Style), typeof(ButtonGroup));
		public static readonly DependencyProperty MiddleStyleProperty =
			DependencyProperty.Register(nameof(MiddleStyle), typeof(Style), typeof(ButtonGroup));
		public static readonly DependencyProperty RightStyleProperty =
			DependencyProperty.Register(nameof(RightStyle), typeof(Style), typeof(ButtonGroup));


		/// <summary>
		/// Owns the real children; the constructor makes it the Content, which is what gives it the
		/// group as Parent.
		/// </summary>
		private StackPanel contentPanel = new ContentPanel();


		public UIElementCollection Children
		{
			get { return contentPanel.Children; }
		}

		public Style LeftStyle
		{
			get { return (Style)GetValue(LeftStyleProperty); }
			set { SetValue(LeftStyleProperty, value); }
		}

		public Style MiddleStyle
		{
			get { return (Style)GetValue(MiddleStyleProperty); }
			set { SetValue(MiddleStyleProperty, value); }
		}

		public Style RightStyle
		{
			get { return (Style)GetValue(RightStyleProperty); }
			set { SetValue(RightStyleProperty, value); }
		}


		static ButtonGroup()
		{
			// The group itself takes no keyboard focus; its buttons still can.
			UIElement.FocusableProperty.OverrideMetadata(typeof(ButtonGroup), new FrameworkPropertyMetadata(false));
		}

		public ButtonGroup()
		{
			Content = contentPanel;
		}


		/// <summary>
		/// Example: Button, Button, Separator, Button gives Left, Right, then the system default
		/// ButtonBase style. A run holding a single button gets that default instead of LeftStyle.
		/// Hidden children are skipped without breaking a run and keep their previous style.
		/// </summary>
		private void UpdateChildrenStyles()
		{
			ButtonBase firstButton = null;
			ButtonBase lastButton = null;
			foreach (UIElement child in contentPanel.Children)
			{
				// Ignore non-visible children.
				if (!child.IsVisible)
					continue;

				ButtonBase button = child as ButtonBase;
				if (button != null)
				{
					if (firstButton == null)
					{
						firstButton = button;
						button.Style = LeftStyle;
					}
					else
					{
						button.Style = MiddleStyle;
					}
					lastButton = button;
				}
				else
				{
					// A visible non-button closes the current run, so its last button is given its
					// end style here before a new run starts.
					if (lastButton != null)
					{
						if (lastButton == firstButton)
						{
							lastButton.Style = TryFindResource(typeof(ButtonBase)) as Style;
						}
						else
						{
							lastButton.Style = RightStyle;
						}
					}
					firstButton = null;
					lastButton = null;
				}
			}
			// Closes the final run, which has no following element to end it.
			if (lastButton != null)
			{
				if (lastButton == firstButton)
				{
					lastButton.Style = TryFindResource(typeof(ButtonBase)) as Style;
				}
				else
				{
					lastButton.Style = RightStyle;
				}
			}
		}


		/// <summary>
		/// Watches its visual children so that any structural or visibility change triggers a
		/// restyle of the owning group.
		/// </summary>
		private class ContentPanel : StackPanel
		{
			static ContentPanel()
			{
				OrientationProperty.OverrideMetadata(typeof(ContentPanel), new FrameworkPropertyMetadata(Orientation.Horizontal));
			}

			private void Child_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				(Parent as ButtonGroup)?.UpdateChildrenStyles();
			}

			protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
			{
				base.OnVisualChildrenChanged(visualAdded, visualRemoved);

				// Handlers are moved with the children so removed elements no longer trigger
				// restyles.
				if (visualRemoved is UIElement removedElement)
					removedElement.IsVisibleChanged -= Child_IsVisibleChanged;
				if (visualAdded is UIElement addedElement)
					addedElement.IsVisibleChanged += Child_IsVisibleChanged;

				(Parent as ButtonGroup)?.UpdateChildrenStyles();
			}
		}
	}
}
