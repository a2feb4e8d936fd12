/*
 * TextBlock whose text comes from a single bindable Inline tree. Setting Content replaces all
 * inlines. With ForceDuplicate, a deep copy is shown instead of the given instance. Replace works
 * on such a copy, so the Inline passed in is never edited. A copy keeps only the element types,
 * hyperlink targets and run text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;

namespace Draverix.Graide.Gui
{
	public class ContentTextBlock : TextBlock
	{
		/// <summary>
		/// True once the shown inline is this block's own copy, so it is not copied again.
		/// </summary>
		private bool haveDuplicate = false;

		public static readonly DependencyProperty ContentProperty =
			DependencyProperty.Register(nameof(Content), typeof(Inline), typeof(ContentTextBlock),
				new FrameworkPropertyMetadata(new PropertyChangedCallback(Content_Changed)));
		public static readonly DependencyProperty ForceDuplicateProperty =
			DependencyProperty.Register(nameof(ForceDuplicate), typeof(bool), typeof(ContentTextBlock),
				new FrameworkPropertyMetadata(new PropertyChangedCallback(ForceDuplicate_Changed)));


		public Inline Content
		{
			get { return (Inline)GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		public bool ForceDuplicate
		{
			get { return (bool)GetValue(ForceDuplicateProperty); }
			set { SetValue(ForceDuplicateProperty, value); }
		}


		/// <summary>
		/// Null content simply leaves the block empty.
		/// </summary>
		private static void Content_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var block = (ContentTextBlock)d;
			block.haveDuplicate = false;
			block.Inlines.Clear();

			if (e.NewValue != null)
			{
				if (!block.ForceDuplicate)
				{
					// An Inline can have only one parent, so the instance itself is attached here.
					block.Inlines.Add((Inline)e.NewValue);
				}
				else
				{
					block.Inlines.Add(block.Duplicate((Inline)e.NewValue));
					block.haveDuplicate = true;
				}
			}
		}

		/// <summary>
		/// Keeps only a copy of the first inline and drops any others. The flag makes repeated
		/// calls no-ops until Content changes.
		/// </summary>
		private void Duplicate()
		{
			if (!haveDuplicate && Inlines.FirstInline != null)
			{
				haveDuplicate = true;

				Inline firstInline = Duplicate(Inlines.FirstInline);
				Inlines.Clear();
				Inlines.Add(firstInline);
			}
		}

		/// <summary>
		/// Recursive deep copy. Only Bold, Italic, Underline, Hyperlink, plain Span, LineBreak and
		/// Run are handled; any other inline type throws ArgumentException.
		/// </summary>
		private Inline Duplicate(Inline inline)
		{
			if (inline is Span span)
			{
				Span dup;
				if (inline is Bold)
				{
					dup = new Bold();
				}
				else if (inline is Italic)
				{
					dup = new Italic();
				}
				else if (inline is Underline)
				{
					dup = new Underline();
				}
				else if (inline is Hyperlink hyperlink)
				{
					dup = new Hyperlink();
					((Hyperlink)dup).NavigateUri = hyperlink.NavigateUri;
				}
				else
				{
					dup = new Span();
				}

				foreach (Inline child in span.Inlines)
				{
					dup.Inlines.Add(Duplicate(child));
				}

				return dup;
			}
			else if (inline is LineBreak)
			{
				return new LineBreak();
			}
			else if (inline is Run run)
			{
				return new Run(run.Text);
			}
			throw new ArgumentException("Unsupported inline type.");
		}

		private static void ForceDuplicate_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Turning the flag off does nothing; an existing copy stays in place.
			if ((bool)e.NewValue)
			{
				((ContentTextBlock)d).Duplicate();
			}
		}

		private void Replace(Inline inline, string oldText, string newText)
		{
			if (inline is Span span)
			{
				// A hyperlink target is rewritten only when its whole original string equals
				// oldText. newText must then parse as a Uri or the constructor throws.
				if (inline is Hyperlink hyperlink && hyperlink.NavigateUri != null && hyperlink.NavigateUri.OriginalString == oldText)
				{
					hyperlink.NavigateUri = new Uri(newText);
				}

				foreach (Inline child in new List<Inline>(span.Inlines))
				{
					Replace(child, oldText, newText);
				}
			}
			else if (inline is Run run)
			{
				// Every occurrence inside the run's text is replaced.
				run.Text = run.Text.Replace(oldText, newText);
			}
		}

		public void Replace(string oldText, string newText)
		{
			if (Inlines.FirstInline != null)
			{
				// Copies first, so the edit never reaches an Inline shared through Content.
				Duplicate();
				Replace(Inlines.FirstInline, oldText, newText);
			}
		}
	}
}
