/*
 * Adjusts the host's render-as dialog and the thread culture while the extension is active. The
 * constructor clones the current thread culture with its list separator set to "/" and installs
 * the clone. It keeps the old culture so Disable can restore it, then subscribes to the
 * dialog-opened event. Each time the dialog opens, its folder combo box is made editable and
 * white, and a typed path is committed through ReadPath on Enter or on focus loss. The render
 * button is hooked so that a missing target folder can be created before rendering.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using ScriptPortal.Vegas;

namespace Draverix.Extensions.Fixes
	{
	class FixesExtension : Extension
		{
		public FixesExtension()
			{
			// Saved before the culture is replaced so Disable can put the same object back; the
			// clone is edited because CultureInfo.Clone returns a writable copy.
			originalCulture=Thread.CurrentThread.CurrentCulture;
            CultureInfo newCulture=(CultureInfo) originalCulture.Clone();
		    newCulture.TextInfo.ListSeparator="/";
			Thread.CurrentThread.CurrentCulture=newCulture;

		    Module.Integration.RenderAsDialogOpened+= this.Integration_RenderAsDialogOpened;
			}

	    void Integration_RenderAsDialogOpened(object sender, RenderAsDialogEventArgs e)
            {
            // The folder box may be absent, in which case only the render button is hooked.
            ComboBox folderBox=e.Dialog.WpfFolderBox;
            if  (folderBox!=null)
                {
			    folderBox.IsReadOnly=false;
			    folderBox.Background=new SolidColorBrush(Colors.White);
                folderBox.LostFocus+=this.folderBox_LostFocus;
                folderBox.KeyDown+=this.folderBox_KeyDown;
                }
            e.Dialog.HookRenderButton(this.renderButton_Click);
            }

        /// <summary>
        /// Looks up a public instance property by name through reflection and sets it; does nothing
        /// when obj is null or has no property of that name.
        /// </summary>
        private void SetPropertyValue(object obj, string propertyName, object value)
            {
            PropertyInfo prop=obj?.GetType().GetProperty(propertyName);
            if 	(prop==null)
                return;
            prop.SetValue(obj, value, null);
            }

        private void renderButton_Click(object sender, RoutedEventArgs e)
            {
            RenderAsDialogInterface iface=RenderAsDialogInterface.FromChild(sender);
            if  (iface==null)
                return;

		    // Only an explicit false turns the check on; a null HideFileOptions skips it, as does
		    // an existing folder.
		    bool? hideFileOptions=iface.HideFileOptions;
   		    string folder=iface.SelectedFolder;
            if  (hideFileOptions==false && !Directory.Exists(folder))
                {
			    string message=Draverix.Graide.Gui.Strings.Get("FolderNotFound").Replace("$(FolderName)", folder);
			    // Yes tries to create the folder and leaves Handled false when that succeeds; No,
			    // or a failed creation after its error message, sets Handled to true.
			    if	(iface.MessageBox(message, Draverix.Graide.Gui.Strings.Get("FolderNotFoundCaption"), MessageBoxButton.YesNo, MessageBoxImage.Question)==MessageBoxResult.Yes)
                    try
					    {
					    Directory.CreateDirectory(folder);
					    }
				    catch (Exception)
					    {
					    iface.MessageBox(Draverix.Graide.Gui.Strings.Get("CannotCreateFolder"), Draverix.Graide.Gui.Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Stop);
					    e.Handled=true;
					    }
                else
					e.Handled=true;
                }
            }

        private void ReadPath(ComboBox folderBox)
            {
            RenderAsDialogInterface iface=RenderAsDialogInterface.FromChild(folderBox);
            if  (iface==null)
                return;

            string folderName=folderBox.Text;
		    // Adds a trailing backslash so the suffix test and the concatenations below work; an
		    // empty text stays empty.
		    if	(folderName.Length>0 && !folderName.EndsWith(@"\"))
			    folderName+=@"\";
            // The CONTENTS\VIDEO\ split applies only to this renderer; other renderers get
            // SelectedFolder alone, written only when it differs from the normalized text.
            Guid rendererClassId=Renderer.CLSID_CSfMXFRenderFileClass_P2;
            if  (rendererClassId.Equals(iface.RendererClassId))
                {
                if  (folderName.EndsWith(@"\CONTENTS\VIDEO\"))
                    {
                    // Cutting 15 characters keeps the backslash before CONTENTS:
                    // "D:\Clip\CONTENTS\VIDEO\" (23 characters) gives the base "D:\Clip\"; the
                    // selected folder is the raw text, without the appended backslash.
                    this.SetPropertyValue(iface.DialogWindow, "BaseFolder", folderName.Substring(0, folderName.Length-15));
                    this.SetPropertyValue(iface.DialogWindow, "SelectedFolder", folderBox.Text);
                    }
                else
                    {
                    // Any other path becomes the base, and the selected folder is derived by
                    // appending CONTENTS\VIDEO\ to it.
                    this.SetPropertyValue(iface.DialogWindow, "BaseFolder", folderName);
                    this.SetPropertyValue(iface.DialogWindow, "SelectedFolder", folderName+@"CONTENTS\VIDEO\");
                    }
                }
            else if	(!Object.Equals(iface.SelectedFolder, folderName))
                this.SetPropertyValue(iface.DialogWindow, "SelectedFolder", folderName);
            }

        private void folderBox_KeyDown(object sender, KeyEventArgs e)
            {
            // Only Return commits the typed path; other keys pass through.
            if  (e.Key==Key.Return)
                this.ReadPath(sender as ComboBox);
            }

        private void folderBox_LostFocus(object sender, RoutedEventArgs e)
            {
            this.ReadPath(sender as ComboBox);
            }

        /// <summary>
        /// Reverses the constructor by restoring the saved culture and unsubscribing, so dialogs
        /// opened later are left unchanged.
        /// </summary>
        public override bool Disable()
            {
			Thread.CurrentThread.CurrentCulture=this.originalCulture;
			Module.Integration.RenderAsDialogOpened-=this.Integration_RenderAsDialogOpened;
			return true;
            }

        private CultureInfo originalCulture;

		private const string extensionNameKey="FixesExtensionName";
		}
	}
