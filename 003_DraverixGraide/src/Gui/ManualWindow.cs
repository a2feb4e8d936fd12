/*
 * Shows a manual compiled as a FlowDocument inside a separate assembly, with a heading tree beside
 * the viewer, internal and external link handling, and keyboard zoom. OpenDocument loads the
 * assembly's Manual.xaml, cleans it with ProcessDocument, hands it to the viewer and then builds
 * the tree from the displayed document. ProcessDocument also runs again in OnSourceInitialized,
 * when the window's device transform becomes available for choosing image scaling. Tree items keep
 * their heading paragraph in Tag, so selecting one or following a "#name" link scrolls the viewer
 * to that element.
 */
namespace Draverix.Graide.Gui
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Diagnostics;
	using System.IO;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Windows.Navigation;

	/// <summary>
	/// Interaction logic for ManualWindow.xaml
	/// </summary>
	public partial class ManualWindow : Window
	{
		/// <summary>
		/// The dictionary is assigned before InitializeComponent so that resource references in the
		/// window's XAML can resolve against it.
		/// </summary>
		public ManualWindow(ResourceDictionary resources)
		{
			this.Resources = resources;
			InitializeComponent();

			UseLayoutRounding = true;
			DocumentViewer.UseLayoutRounding = true;
		}

		/// <summary>
		/// Shows column 0 and hides columns 1 and 2; ExpandContentsButton_Click sets the exact
		/// opposite.
		/// </summary>
		private void CollapseContentsButton_Click(object sender, RoutedEventArgs e)
		{
			((OptionalColumnDefinition)Root.ColumnDefinitions[0]).Visibility = Visibility.Visible;
			((OptionalColumnDefinition)Root.ColumnDefinitions[1]).Visibility = Visibility.Collapsed;
			((OptionalColumnDefinition)Root.ColumnDefinitions[2]).Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Relies on every tree item's Tag holding the heading paragraph set by
		/// UpdateTableOfContents.
		/// </summary>
		private void Contents_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			((Block)((TreeViewItem)e.NewValue).Tag).BringIntoView();
		}

		private void ExpandContentsButton_Click(object sender, RoutedEventArgs e)
		{
			((OptionalColumnDefinition)Root.ColumnDefinitions[0]).Visibility = Visibility.Collapsed;
			((OptionalColumnDefinition)Root.ColumnDefinitions[1]).Visibility = Visibility.Visible;
			((OptionalColumnDefinition)Root.ColumnDefinitions[2]).Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Joins only Run inlines, so text inside other inline types is dropped; a heading made of
		/// Run "Intro", LineBreak and Run "duction" yields "Introduction".
		/// </summary>
		private string GetHeadingText(Paragraph paragraph)
		{
			string text = "";
			foreach (Inline inline in paragraph.Inlines)
			{
				Run run = inline as Run;
				if (run != null)
					text += run.Text;
			}
			return text;
		}

		/// <summary>
		/// Returns the text only when the first inline is a Run, and an empty string otherwise or
		/// for a link with no inlines.
		/// </summary>
		private string GetText(Hyperlink link)
		{
			if (link.Inlines.Count > 0)
			{
				Run run = link.Inlines.FirstInline as Run;
				if (run != null)
					return run.Text;
			}
			return "";
		}

		/// <summary>
		/// A "#name" link scrolls to the named document element and does nothing if none exists;
		/// http, https and mailto links are handed to the shell; any other scheme is ignored.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			string uri = e.Uri.ToString();
			if (uri.StartsWith("#", StringComparison.Ordinal))
			{
				string anchorName = uri.Substring(1);
				FrameworkContentElement anchorItem = DocumentViewer.Document.FindName(anchorName) as FrameworkContentElement;
				if (anchorItem != null)
				{
					anchorItem.BringIntoView();
					return;
				}
			}
			else if (uri.StartsWith("http://", StringComparison.Ordinal) || uri.StartsWith("https://", StringComparison.Ordinal) || uri.StartsWith("mailto:", StringComparison.Ordinal))
			{
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			}
		}

		/// <summary>
		/// Checks all direct children before descending, then recurses into each child in order, so
		/// a ScrollViewer near the top of the tree wins; returns null when there is none.
		/// </summary>
		private ScrollViewer FindScrollViewer(DependencyObject parent)
		{
			int n = VisualTreeHelper.GetChildrenCount(parent);

			for (int i = 0; i < n; i++)
				if (VisualTreeHelper.GetChild(parent, i) is ScrollViewer)
					return VisualTreeHelper.GetChild(parent, i) as ScrollViewer;

			for (int i = 0; i < n; i++)
			{
				ScrollViewer sv = FindScrollViewer(VisualTreeHelper.GetChild(parent, i));
				if (sv != null)
					return sv;
			}

			return null;
		}

		private void ManualWindow_KeyDown(object sender, KeyEventArgs e)
		{
			// Any modifier set that includes Control matches, so Ctrl+Shift+plus also zooms.
			if ((Keyboard.Modifiers & (ModifierKeys.Control)) != 0)
			{
				if ((e.Key == Key.OemPlus) || (e.Key == Key.Add))
				{
					DocumentViewer.IncreaseZoom();
				}
				else if ((e.Key == Key.OemMinus) || (e.Key == Key.Subtract))
				{
					DocumentViewer.DecreaseZoom();
				}
				else if ((e.Key == Key.D0) || (e.Key == Key.NumPad0))
				{
					// Resets the zoom to 100 percent.
					DocumentViewer.Zoom = 100;
				}
			}
		}

		/// <summary>
		/// When the window has no presentation source yet, as can happen if OpenDocument is called
		/// before it is shown, scaling stays NearestNeighbor until OnSourceInitialized repeats the
		/// pass.
		/// </summary>
		private void ProcessDocument(FlowDocument document)
		{
			if (document == null)
				return;

			BitmapScalingMode scalingMode = BitmapScalingMode.NearestNeighbor;
			Style unscaledStyle = document.TryFindResource("Unscaled") as Style;
			if (unscaledStyle != null)
			{
				PresentationSource source = PresentationSource.FromVisual(this);
				if (source != null)
				{
					Matrix matrix = source.CompositionTarget.TransformFromDevice;
					// Both axes must differ from 1: at 150 percent display scaling M11 and M22 are
					// about 0.667, giving HighQuality, while at 100 percent both are 1 and
					// NearestNeighbor stays.
					if (Math.Abs(matrix.M11 - 1) > 0.01 && Math.Abs(matrix.M22 - 1) > 0.01)
						scalingMode = BitmapScalingMode.HighQuality;
				}
			}

			// Removal is deferred because the logical tree is still being enumerated during the
			// walk.
			List<FrameworkContentElement> removeElements = new List<FrameworkContentElement>();
			ProcessDocument(unscaledStyle, document, scalingMode, removeElements);

			foreach (FrameworkContentElement element in removeElements)
			{
				Paragraph paragraph = element.Parent as Paragraph;
				if (paragraph != null)
				{
					Inline inline = element as Inline;
					if (inline != null)
					{
						// A removed line break becomes a space so that the words on either side
						// stay apart, unless it opens the paragraph.
						if (inline is LineBreak && inline != paragraph.Inlines.FirstInline)
							paragraph.Inlines.InsertBefore(inline, new Run(" "));
						paragraph.Inlines.Remove(inline);
					}
				}
				else
				{
					// Elements whose parent is neither a Paragraph nor a Section are collected but
					// stay in the document.
					Section section = element.Parent as Section;
					if (section != null)
					{
						Block block = element as Block;
						section.Blocks.Remove(block);
					}
				}
			}
		}

		/// <summary>
		/// Walks the logical tree depth first, applying the scaling mode to images styled
		/// "Unscaled" and collecting elements tagged "pdf".
		/// </summary>
		private static void ProcessDocument(Style unscaledStyle, DependencyObject parent, BitmapScalingMode mode, List<FrameworkContentElement> removeElements)
		{
			foreach (object child in LogicalTreeHelper.GetChildren(parent))
			{
				Image image = child as Image;
				if (image != null)
				{
					if (image.Style == unscaledStyle)
						image.SetValue(RenderOptions.BitmapScalingModeProperty, mode);
				}

				FrameworkContentElement element = child as FrameworkContentElement;
				if (element != null)
				{
					if (element.Tag as string == "pdf")
					{
						removeElements.Add(element);
						// The subtree of a collected element is not visited, because it leaves
						// along with the element.
						continue;
					}
				}

				DependencyObject parentElement = child as DependencyObject;
				if (parentElement != null)
					ProcessDocument(unscaledStyle, parentElement, mode, removeElements);
			}
		}

		private void UpdateTableOfContents()
		{
			Contents.Items.Clear();

			if (DocumentViewer.Document == null)
				return;

			Style h1 = DocumentViewer.Document.TryFindResource("H1") as Style;
			Style h2 = DocumentViewer.Document.TryFindResource("H2") as Style;
			Style h3 = DocumentViewer.Document.TryFindResource("H3") as Style;

			TreeViewItem currentH1Item = null;
			TreeViewItem currentH2Item = null;

			BlockCollection blocks = DocumentViewer.Document.Blocks;
			if (blocks.Count > 0)
			{
				// When the document starts with a Section, only that Section's blocks are scanned
				// and the document's other top-level blocks are skipped.
				Section section = blocks.FirstBlock as Section;
				if (section != null)
					blocks = section.Blocks;
			}

			foreach (Block block in blocks)
				UpdateTableOfContents(block, ref currentH1Item, ref currentH2Item, h1, h2, h3);
		}

		/// <summary>
		/// The two ref parameters carry the latest H1 and H2 items across blocks and table cells,
		/// so an H2 must follow some H1 and an H3 some H2 in document order.
		/// </summary>
		private void UpdateTableOfContents(Block block, ref TreeViewItem currentH1Item, ref TreeViewItem currentH2Item, Style h1Style, Style h2Style, Style h3Style)
		{
			Paragraph paragraph = block as Paragraph;
			if ((paragraph != null) && (paragraph.Style != null))
			{
				if (paragraph.Style == h1Style)
				{
					currentH1Item = new TreeViewItem();
					currentH1Item.Header = GetHeadingText(paragraph);
					currentH1Item.Tag = paragraph;
					Contents.Items.Add(currentH1Item);
					return;
				}
				else if (paragraph.Style == h2Style)
				{
					currentH2Item = new TreeViewItem();
					currentH2Item.Header = GetHeadingText(paragraph);
					currentH2Item.Tag = paragraph;
					currentH1Item.Items.Add(currentH2Item);
					return;
				}
				else if (paragraph.Style == h3Style)
				{
					TreeViewItem item = new TreeViewItem();
					item.Header = GetHeadingText(paragraph);
					item.Tag = paragraph;
					currentH2Item.Items.Add(item);
					return;
				}
			}

			// Headings inside table cells are found recursively; other containers such as nested
			// Sections or lists are not searched.
			Table table = block as Table;
			if (table != null)
			{
				foreach (TableRowGroup group in table.RowGroups)
				{
					foreach (TableRow row in group.Rows)
					{
						foreach (TableCell cell in row.Cells)
						{
							foreach (Block childBlock in cell.Blocks)
							{
								UpdateTableOfContents(childBlock, ref currentH1Item, ref currentH2Item, h1Style, h2Style, h3Style);
							}
						}
					}
				}
				return;
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// Repeats the pass now that the window's device transform can be read; elements tagged
			// "pdf" have already been removed by then.
			ProcessDocument(DocumentViewer.Document);
		}

		/// <summary>
		/// Opens the manual assembly "assemblyName.dll" in assemblyDirectory.
		/// </summary>
		public bool OpenDocument(string assemblyDirectory, string assemblyName)
		{
			return OpenDocument(Path.Combine(assemblyDirectory, assemblyName + ".dll"));
		}

		/// <summary>
		/// A missing file gives false, while other load failures propagate to the caller.
		/// </summary>
		public bool OpenDocument(string assemblyFilename)
		{
			Assembly asm;
			try
			{
				asm = Assembly.LoadFrom(assemblyFilename);
			}
			catch (FileNotFoundException)
			{
				return false;
			}

			// Application.Current is used below for merging resources, so one is created when the
			// host has none; explicit shutdown keeps it from ending when windows close.
			if (Application.Current == null)
			{
				Application app = new Application();
				app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			}

			Application.Current.Resources.MergedDictionaries.Add(this.Resources);
			// The window's resources are merged into the application for the duration of
			// LoadComponent so that resource references in the manual's XAML resolve. They are
			// removed again straight afterwards, also when the load fails.
			FlowDocument document;
			try
			{
				document = (FlowDocument)Application.LoadComponent(Strings.GetResourceUri(asm, "/Manual.xaml"));
			}
			finally
			{
				Application.Current.Resources.MergedDictionaries.Remove(this.Resources);
			}

			// Processing happens before the viewer gets the document, and the contents tree is
			// built afterwards because UpdateTableOfContents reads DocumentViewer.Document.
			ProcessDocument(document);

			DocumentViewer.Document = document;

			// The window title comes from the document's Tag; a Tag that is not a string leaves
			// the title null.
			this.Title = document.Tag as string;

			UpdateTableOfContents();

			return true;
		}

		/// <summary>
		/// Does nothing when no document is loaded or no element has that name.
		/// </summary>
		public void ShowAnchor(string name)
		{
			if (DocumentViewer.Document == null)
				return;

			FrameworkContentElement anchorElement = DocumentViewer.Document.FindName(name) as FrameworkContentElement;
			if (anchorElement != null)
			{
				// Search the visual tree for a ScrollViewer and remember its current position
				ScrollViewer scrollViewer = FindScrollViewer(DocumentViewer);
				IScrollInfo scrollInfo = scrollViewer?.Content as IScrollInfo;
				if (scrollInfo == null)
				{
					// We found a content element but we couldn't find a document viewer that has an IScrollInfo yet
					anchorElement.BringIntoView();
					return;
				}

				double originalPosition = scrollInfo.VerticalOffset;
				anchorElement.BringIntoView();

				// If the scroll viewer actually scrolled, scroll it up a little more so that some context around the first bookmark is available
				if (scrollInfo.VerticalOffset != originalPosition)
				{
					scrollViewer.LineUp();
					scrollViewer.LineUp();
				}
			}
		}
	}
}
