/*
 * Displays an exception: setting the Exception property stores it and fills the ErrorMessage text
 * with the whole inner-exception chain.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Draverix.Graide.Gui
{
  /// <summary>
  /// Interaction logic for ErrorWindow.xaml
  /// </summary>
  public partial class ErrorWindow : Window
  {
    private Exception exception;

    public ErrorWindow()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Walks the chain twice: first the messages, one per line, then after a blank line each stack
    /// trace, outer first, separated by blank lines.
    /// </summary>
    private void SetException(Exception ex)
    {
      StringBuilder str = new StringBuilder();
      str.Append(ex.Message);
      for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
      {
        str.Append(Environment.NewLine);
        str.Append(inner.Message);
      }
      str.Append(Environment.NewLine);
      str.Append(Environment.NewLine);
      str.Append(ex.StackTrace);
      for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
      {
        str.Append(Environment.NewLine);
        str.Append(Environment.NewLine);
        str.Append(inner.StackTrace);
      }
      this.ErrorMessage.Text = str.ToString();
    }

    public Exception Exception
    {
      get { return exception; }
      // Each assignment rebuilds the text; a null value throws when SetException reads its
      // Message.
      set
      {
        exception = value;
        this.SetException(exception);
      }
    }
  }
}
