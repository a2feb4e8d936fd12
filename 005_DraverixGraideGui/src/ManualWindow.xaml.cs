/*
 * Shows a help manual, a FlowDocument held as a XAML resource in a separately loaded assembly, in
 * a viewer beside a tree of headings. OpenDocument loads that assembly and then the document from
 * a pack URI. It prepares the document, places it in the viewer, sets the window title and
 * rebuilds the contents tree from paragraphs styled H1 and H2. Preparing the document sets bitmap
 * scaling on images styled "Unscaled" and removes inlines tagged "pdf". Selecting a tree item,
 * following a "#" link or calling ShowAnchor scrolls the matching element into view, and Ctrl with
 * plus, minus or 0 zooms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// The manual window.
	/// </summary>
	public partial class ManualWindow : Window
	{
		/// <summary/>
		public ManualWindow(ResourceDictionary resources)
		{
			// Set before InitializeComponent so that resource lookups made while the XAML loads
			// can resolve against the passed dictionary.
			Resources = resources;
			InitializeComponent();
			UseLayoutRounding = true;
			DocumentViewer.UseLayoutRounding = true;
		}

		/// <summary>
		/// Shows column 0 and collapses columns 1 and 2, the reverse of ExpandContentsButton_Click;
		/// both need Root to have at least three OptionalColumnDefinition columns in this order, or
		/// the casts fail.
		/// </summary>
		private void CollapseContentsButton_Click(object sender, RoutedEventArgs e)
		{
			((OptionalColumnDefinition)Root.ColumnDefinitions[0]).Visibility = Visibility.Visible;
			((OptionalColumnDefinition)Root.ColumnDefinitions[1]).Visibility = Visibility.Collapsed;
			((OptionalColumnDefinition)Root.ColumnDefinitions[2]).Visibility = Visibility.Collapsed;
		}

		private void Contents_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// The Tag is the heading paragraph stored by UpdateTableOfContents.
			var block = (Block)((TreeViewItem)e.NewValue).Tag;
			block.BringIntoView();
		}

		private void ExpandContentsButton_Click(object sender, RoutedEventArgs e)
		{
			((OptionalColumnDefinition)Root.ColumnDefinitions[0]).Visibility = Visibility.Collapsed;
			((OptionalColumnDefinition)Root.ColumnDefinitions[1]).Visibility = Visibility.Visible;
			((OptionalColumnDefinition)Root.ColumnDefinitions[2]).Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Joins only Run inlines and skips other inline types, so a heading made of Run "Intro"
		/// and a Bold span yields "Intro".
		/// </summary>
		private string GetHeadingText(Paragraph paragraph)
		{
			string text = "";
			foreach (Inline inline in paragraph.Inlines)
			{
				if (inline is Run run)
					text += run.Text;
			}

			return text;
		}

		/// <summary>
		/// Returns the text of the first inline only when it is a Run, and an empty string
		/// otherwise.
		/// </summary>
		private string GetText(Hyperlink link)
		{
			if (link.Inlines.Count > 0)
			{
				if (link.Inlines.FirstInline is Run run)
					return run.Text;
			}

			return "";
		}

		void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			string target = e.Uri.ToString();
			const string httpPrefix = "http://";

			// A link of "#setup" looks up the element named "setup"; nothing happens if it is
			// missing or is not a FrameworkContentElement.
			if (target.StartsWith("#", StringComparison.Ordinal))
			{
				string anchor = target.Substring(1);
				if (DocumentViewer.Document.FindName(anchor) is FrameworkContentElement obj)
					obj.BringIntoView();
			}
			else if (target.StartsWith(httpPrefix, StringComparison.Ordinal) || target.StartsWith("https://", StringComparison.Ordinal) || target.StartsWith("mailto:", StringComparison.Ordinal))
			{
				// Only http, https and mailto links are launched; links with any other scheme are
				// ignored.
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			}
		}

		void ManualWindow_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl may be held together with other modifiers.
			if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
			{
				if (e.Key == Key.OemPlus || e.Key == Key.Add)
				{
					DocumentViewer.IncreaseZoom();
				}
				else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
				{
					DocumentViewer.DecreaseZoom();
				}
				else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
				{
					// Zoom is a percentage, so 100 returns to actual size.
					DocumentViewer.Zoom = 100;
				}
			}
		}

		private void ProcessDocument(FlowDocument document)
		{
			if (document == null)
				return;

			// NearestNeighbor is kept unless the document defines "Unscaled" and the window has a
			// presentation source. It switches to HighQuality only when both axes are scaled: at
			// 150% DPI, M11 and M22 are about 0.667, so it switches.
			var mode = BitmapScalingMode.NearestNeighbor;
			var unscaledStyle = document.TryFindResource("Unscaled") as Style;
			if (unscaledStyle != null)
			{
				var source = PresentationSource.FromVisual(this);
				if (source != null)
				{
					var matrix = source.CompositionTarget.TransformFromDevice; // Transforms device independent pixels into device pixels
					if (Math.Abs(matrix.M11 - 1) > 0.01 && Math.Abs(matrix.M22 - 1) > 0.01)
						mode = BitmapScalingMode.HighQuality;
				}
			}

			// Removal waits until the walk ends, so the Inlines collections are not changed while
			// they are being enumerated.
			var removeElements = new List<FrameworkContentElement>();
			ProcessDocument(unscaledStyle, document, mode, removeElements);
			foreach (var child in removeElements)
			{
				if (child.Parent is Paragraph paragraph)
				{
					if (child is Inline inline)
					{
						// A LineBreak that is not the first inline is replaced by a space, so the
						// words on either side stay apart. Only Inline children of a Paragraph are
						// removed; other elements tagged "pdf" stay.
						if (inline is LineBreak && inline != paragraph.Inlines.FirstInline)
							paragraph.Inlines.InsertBefore(inline, new Run(" "));
						paragraph.Inlines.Remove(inline);
					}
				}
			}
		}

		/// <summary>
		/// Walks the logical tree recursively. An element tagged "pdf" is recorded and its children
		/// are not visited. Styles are compared by reference, so when no "Unscaled" style exists,
		/// images with no Style also get the mode.
		/// </summary>
		private static void ProcessDocument(Style unscaledStyle, DependencyObject parent, BitmapScalingMode mode, List<FrameworkContentElement> removeElements)
		{
			foreach (var child in LogicalTreeHelper.GetChildren(parent))
			{
				if (child is Image image)
				{
					if (image.Style == unscaledStyle)
						image.SetValue(RenderOptions.BitmapScalingModeProperty, mode);
				}

				if (child is FrameworkContentElement feChild && feChild.Tag is string str)
				{
					if (str == "pdf")
					{
						removeElements.Add(feChild);
						continue;
					}
				}

				if (child is DependencyObject depChild)
					ProcessDocument(unscaledStyle, depChild, mode, removeElements);
			}
		}

		/// <summary>
		/// When the document starts with a Section, only that Section's blocks are scanned and the
		/// later top-level blocks are not.
		/// </summary>
		private void UpdateTableOfContents()
		{
			Contents.Items.Clear();

			if (DocumentViewer.Document == null)
				return;

			var h1Style = DocumentViewer.Document.TryFindResource("H1") as Style;
			var h2Style = DocumentViewer.Document.TryFindResource("H2") as Style;

			TreeViewItem currentH1Item = null;
			var blocks = DocumentViewer.Document.Blocks;
			if (blocks.Count > 0)
			{
				if (blocks.FirstBlock is Section section)
					blocks = section.Blocks;
			}
			foreach (var block in blocks)
				UpdateTableOfContents(block, ref currentH1Item, h1Style, h2Style);
		}

		/// <summary>
		/// An H1 paragraph starts a new top-level item, and an H2 is nested under the latest H1, so
		/// an H2 needs an earlier H1. Tables are searched cell by cell; other containers are not
		/// entered.
		/// </summary>
		private void UpdateTableOfContents(Block block, ref TreeViewItem currentH1Item, Style h1Style, Style h2Style)
		{
			if (block is Paragraph paragraph && paragraph.Style != null)
			{
				if (paragraph.Style == h1Style)
				{
					currentH1Item = new TreeViewItem();
					currentH1Item.Header = GetHeadingText(paragraph);
					currentH1Item.Tag = paragraph;
					Contents.Items.Add(currentH1Item);
				}
				else if (block.Style == h2Style)
				{
					var h2Item = new TreeViewItem();
					h2Item.Header = GetHeadingText(paragraph);
					h2Item.Tag = paragraph;
					currentH1Item.Items.Add(h2Item);
				}
				// Any styled paragraph ends here, whether or not it is a heading.
				return;
			}

			if (block is Table table)
			{
				foreach (TableRowGroup rowGroup in table.RowGroups)
				{
					foreach (TableRow row in rowGroup.Rows)
					{
						foreach (TableCell cell in row.Cells)
						{
							foreach (var childBlock in cell.Blocks)
							{
								UpdateTableOfContents(childBlock, ref currentH1Item, h1Style, h2Style);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Invoked when the window is created, before it is rendered
		/// </summary>
		/// <param name="e">Arguments describing the window's initial state</param>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// Runs again now that a presentation source exists, so the DPI check can take effect
			// for a document that was prepared before the window was shown.
			ProcessDocument(DocumentViewer.Document);
		}

		/// <summary>
		/// Called to read in the documentation sections.
		/// </summary>
		/// <param name="assemblyDirectory"/>
		/// <param name="assemblyName"/>
		public bool OpenDocument(string assemblyDirectory, string assemblyName)
		{
			// A name of "Help" gives "Help.dll" and "/Help;component/Manual.xaml". Loading the
			// assembly first lets the pack URI resolve by assembly name. Only a missing file
			// returns false; other load errors propagate.
			var path = Path.Combine(assemblyDirectory, assemblyName + ".dll");

			try
			{
				Assembly.LoadFrom(path);
			}
			catch (FileNotFoundException)
			{
				return false;
			}

			var pack = new Uri("/" + assemblyName + ";component/Manual.xaml", UriKind.Relative);
			var document = (FlowDocument)Application.LoadComponent(pack);
			ProcessDocument(document);
			DocumentViewer.Document = document;
			// The title is null when the document's Tag is not a string.
			Title = document.Tag as string;
			UpdateTableOfContents();
			return true;
		}

		/// <summary>
		/// Finds an element with the given id and does a BringIntoView on it.
		/// </summary>
		public void ShowAnchor(string name)
		{
			if (DocumentViewer.Document == null)
				return;

			if (DocumentViewer.Document.FindName(name) is FrameworkContentElement element)
				element.BringIntoView();
		}
	}
}
