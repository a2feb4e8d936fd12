/*
 * Attaches to a Vegas Render As dialog, which may be a WPF Window or a WinForms Form, and reaches
 * into its non-public members by reflection to add extra option checkboxes, read dialog state and
 * hook the Render button. The constructors and FromChild recognise the dialog by its type's full
 * name, then InitFromWindow or InitFromForm store at most one of DialogWindow or DialogForm,
 * record Handle and subscribe to the closing events. AddRenderOption injects each
 * VegasRenderOption into whichever layout it finds. Checked states are saved through the dialog's
 * own GetBoolSetting/SetBoolSetting, either when a WinForms list item changes or when the WPF
 * dialog closes. The read-only properties try WPF member paths first, then fallbacks, then
 * WinForms fields, and give defaults when no dialog is attached.
 */
using ScriptPortal.Vegas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Draverix.Extensions {
  internal class RenderAsDialogInterface {
    /// <summary>
    /// Lets OnClosing read back the live checked state of an option that was injected into the
    /// dialog's own option list. The link runs through VegasRenderOption.Interface.
    /// </summary>
    public interface IRenderOptionInterface {
      bool IsChecked();
      VegasRenderOption RenderOption { get; }
    }

    /// <summary>
    /// Used when the WPF dialog has no DockPanel around MetadataExpander. Instead of adding a WPF
    /// checkbox, it builds one of the dialog's own RenderOption objects by reflection and appends
    /// it to the dialog data's option list.
    /// </summary>
    private class Vegas19RenderOptionInterface : IRenderOptionInterface {
      /// <summary>
      /// The dialog-side RenderOption object created by AddOption. It stays null if AddOption
      /// returns before construction, and IsChecked then reports false.
      /// </summary>
      object renderOption;
      VegasRenderOption vegasRenderOption;

      public Vegas19RenderOptionInterface(VegasRenderOption vegasRenderOption) {
        this.vegasRenderOption = vegasRenderOption;
      }

      public bool AddOption(System.Windows.Window dialogWindow) {
        // Resolves Data.m_options on the window through TryGetVegasValue. If any segment of the
        // path is missing, the method returns false and nothing is added.
        if (!TryGetVegasValue(dialogWindow, "Data.m_options", out IList list)) return false;
        // Both types are looked up by assembly-qualified name in the RenderAsDialog assembly.
        // Type.GetType returns null when that type or assembly can't be found, and the method then
        // gives up.
        Type renderAsOptionType = Type.GetType("ScriptPortal.Vegas.RenderAsOption, RenderAsDialog");
        Type renderOptionType =  Type.GetType("ScriptPortal.Vegas.RenderOption, RenderAsDialog");
        if (renderAsOptionType == null || renderOptionType == null) return false;
        System.Reflection.ConstructorInfo constructor = renderOptionType.GetConstructor(new Type[] { renderAsOptionType });
        if (constructor == null) return false;
        // The constructor needs a RenderAsOption, so the enum's first value is passed. The m_type
        // field is overwritten on the next line anyway.
        renderOption = constructor.Invoke(new object[] { System.Enum.GetValues(renderAsOptionType).GetValue(0) });
        // Each field and property write uses ?., so a member that is missing on this dialog
        // version is skipped silently rather than failing the whole add.
        renderOption.GetType().GetField("m_type", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(renderOption, 10001);
        renderOption.GetType().GetField("m_name", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(renderOption, vegasRenderOption.Label);
        renderOption.GetType().GetProperty("Enabled")?.SetValue(renderOption, vegasRenderOption.IsEnabled, null);
        // An option is shown checked only when it is also enabled. The older WPF checkbox path in
        // AddRenderOption applies the same rule.
        renderOption.GetType().GetProperty("CheckedState")?.SetValue(renderOption, vegasRenderOption.IsEnabled && vegasRenderOption.IsChecked, null);
        // The back-reference lets OnClosing find this wrapper and call IsChecked when the dialog
        // closes with a null result.
        vegasRenderOption.Interface = this;
        // The option is appended at the end, after all of the dialog's own entries.
        list.Add(renderOption);
        return true;
      }

      public bool IsChecked() {
        // Returns false when AddOption never created the object or when the object has no
        // CheckedState property.
        System.Reflection.PropertyInfo checkedStateProperty = renderOption?.GetType().GetProperty("CheckedState");
        if (checkedStateProperty == null) return false;
        return (bool)checkedStateProperty.GetValue(renderOption, null);
      }
      
      public VegasRenderOption RenderOption => vegasRenderOption;
    }

    /// <summary>
    /// Options registered by AddRenderOption, in the order they were added. Contains is checked
    /// first, so an option appears at most once. OnClosing and renderOptions_Expanded iterate this
    /// list.
    /// </summary>
    private List<VegasRenderOption> renderOptions = new List<VegasRenderOption>();
    /// <summary>
    /// The list box's original SelectionChanged delegate, captured in InitFromForm before it is
    /// replaced. It is forwarded for items that are not VegasRenderOption instances.
    /// </summary>
    private System.MulticastDelegate renderOptionsBoxSelectionHandler;
    /// <summary>
    /// Used only on the WinForms path. HookRenderButton stores the form's own click handler here
    /// and the caller's handler in the next field, and RenderButton_Click runs the two in sequence.
    /// </summary>
    private EventHandler oldRenderButtonClickHandler;
    private System.Windows.RoutedEventHandler newRenderButtonClickHandler;

    private const int RAO_RENDER_LOOP_REGION = 0;

    /// <summary>
    /// Raised from both the WPF Closed event and the WinForms FormClosed event, with this instance
    /// as sender.
    /// </summary>
    public event EventHandler Closed;

    public RenderAsDialogInterface(System.Windows.Window dialog) {
      InitFromWindow(dialog);
    }

    public RenderAsDialogInterface(System.Windows.Forms.Form dialog) {
      InitFromForm(dialog);
    }

    /// <summary>
    /// Works from a raw window handle. HwndSource.FromHwnd returns null for windows not hosted by
    /// WPF, so that case falls through to the WinForms lookup. If neither type name matches,
    /// DialogWindow and DialogForm both stay null, and callers such as VegasIntegration test for
    /// that.
    /// </summary>
    public RenderAsDialogInterface(IntPtr windowHandle) {
      System.Windows.Interop.HwndSource hwndSource = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
      if (hwndSource != null) {
        if (hwndSource.RootVisual is System.Windows.Window rootWindow) {
          // WPF dialogs are accepted when the type name ends in .Vegas.RenderAs.RenderAsDialog or
          // is exactly ScriptPortal.Vegas.RenderAsDialog.
          if (rootWindow.GetType().FullName.EndsWith(".Vegas.RenderAs.RenderAsDialog") || rootWindow.GetType().FullName == "ScriptPortal.Vegas.RenderAsDialog") {
            InitFromWindow(rootWindow);
          }
        }
      } else {
        // The WinForms form is accepted only when its full type name is exactly
        // ScriptPortal.Vegas.RenderAs.RenderAsDialog.
        if (System.Windows.Forms.Control.FromHandle(windowHandle) is System.Windows.Forms.Form rootForm && (rootForm.GetType().FullName == "ScriptPortal.Vegas.RenderAs.RenderAsDialog")) {
          InitFromForm(rootForm);
        }
      }
    }

    /// <summary>
    /// Walks up the parent chain from any WPF element or WinForms control until it reaches a
    /// matching dialog type, using the same name tests as the handle constructor. It returns null
    /// when the chain ends first or when the object is neither kind of element.
    /// </summary>
    public static RenderAsDialogInterface FromChild(object child) {
      if (child is System.Windows.FrameworkElement element) {
        while (element != null) {
          if (element is System.Windows.Window && (element.GetType().FullName.EndsWith(".Vegas.RenderAs.RenderAsDialog") || element.GetType().FullName == "ScriptPortal.Vegas.RenderAsDialog")) {
            return new RenderAsDialogInterface(element as System.Windows.Window);
          }
          // FrameworkElement.Parent is the logical parent. A parent that isn't a FrameworkElement
          // becomes null and ends the loop.
          element = element.Parent as System.Windows.FrameworkElement;
        }
        return null;
      } else if (child is System.Windows.Forms.Control control) {
        while (control != null) {
          if (control is System.Windows.Forms.Form && control.GetType().FullName == "ScriptPortal.Vegas.RenderAs.RenderAsDialog") {
            return new RenderAsDialogInterface(control as System.Windows.Forms.Form);
          }
          control = control.Parent;
        }
        return null;
      }
      return null;
    }

    private void InitFromWindow(System.Windows.Window dialog) {
      DialogWindow = dialog;
      // This requires the window to already have a presentation source, in other words to have
      // been shown. Otherwise the as-cast yields null before .Handle is read.
      Handle = (System.Windows.PresentationSource.FromVisual(dialog) as System.Windows.Interop.HwndSource).Handle;
      // Closing triggers the saving of option states in OnClosing. Closed only forwards to this
      // class's own Closed event.
      DialogWindow.Closing += DialogWindow_Closing;
      DialogWindow.Closed += Dialog_Closed;
    }

    private void InitFromForm(System.Windows.Forms.Form dialog) {
      DialogForm = dialog;
      Handle = dialog.Handle;
      DialogForm.FormClosing += DialogForm_FormClosing;
      DialogForm.FormClosed += Dialog_Closed;

      // Passing true to Find searches all nested controls. FirstOrDefault yields null when the
      // named control is absent, and in that case no selection hook is installed.
      System.Windows.Forms.Control renderOptionsBox = DialogForm.Controls.Find("m_renderOptionsBox", true).FirstOrDefault();
      if (renderOptionsBox != null) {
        // Reads the private backing field of the list box's SelectionChanged event, so that the
        // whole invocation list can be swapped out below.
        System.Reflection.FieldInfo field = renderOptionsBox.GetType().GetField("SelectionChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        renderOptionsBoxSelectionHandler = (System.MulticastDelegate)field?.GetValue(renderOptionsBox);
        // The field is replaced rather than added to, so only RenderOptionsBox_SelectionChanged
        // receives changes from now on. It forwards the dialog's own items to the captured
        // delegate.
        field?.SetValue(renderOptionsBox, System.Delegate.CreateDelegate(field.FieldType, this, "RenderOptionsBox_SelectionChanged"));
      }
    }

    /// <summary>
    /// Acts only for WPF dialogs and only when closing was not cancelled. On WinForms, states have
    /// already been saved as each item changed.
    /// </summary>
    private void OnClosing(System.ComponentModel.CancelEventArgs e) {
      if (!e.Cancel && DialogWindow != null) {
        bool isOk = true;
        // A bool's Equals(object) is true only for a boxed true. A null DialogResult therefore
        // falls through to the next branch, and false matches neither branch.
        if (isOk.Equals(DialogWindow.DialogResult)) {
          foreach (VegasRenderOption renderOption in renderOptions) {
            // FindName finds only the checkboxes registered by AddRenderOption's older-layout
            // path. Options injected through Vegas19RenderOptionInterface have no named checkbox
            // and are skipped here.
            System.Windows.Controls.CheckBox checkBox = (System.Windows.Controls.CheckBox)DialogWindow.FindName(renderOption.ElementName);
            if (checkBox != null && checkBox.IsChecked.HasValue) {
              renderOption.IsChecked = checkBox.IsChecked.Value;
              SetBoolSetting(renderOption);
            }
          }
        } else if (DialogWindow.DialogResult == null) {
          foreach (VegasRenderOption renderOption in renderOptions) {
            if (renderOption.Interface != null) {
              renderOption.IsChecked = renderOption.Interface.IsChecked();
              SetBoolSetting(renderOption);
            }
            // The link is cleared so that a later dialog starts without a stale wrapper from this
            // one.
            renderOption.Interface = null;
          }
        }
      }
    }

    private void Dialog_Closed(object sender, EventArgs e) {
      Closed?.Invoke(this, e);
    }

    /// <summary>
    /// Each closing event is converted into a fresh CancelEventArgs that carries only the current
    /// Cancel flag, so both dialog kinds share OnClosing.
    /// </summary>
    private void DialogForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
      OnClosing(new System.ComponentModel.CancelEventArgs(e.Cancel));
    }

    private void DialogWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
      OnClosing(new System.ComponentModel.CancelEventArgs(e.Cancel));
    }

    /// <summary>
    /// Subscribed to both Expanded and Collapsed, so one handler shows the option checkboxes when
    /// the expander opens and collapses them when it closes.
    /// </summary>
    private void renderOptions_Expanded(object sender, System.Windows.RoutedEventArgs e) {
      System.Windows.Controls.Expander expander = (System.Windows.Controls.Expander)sender;
      foreach (VegasRenderOption renderOption in renderOptions) {
        System.Windows.Controls.CheckBox checkBox = (System.Windows.Controls.CheckBox)DialogWindow.FindName(renderOption.ElementName);
        if (checkBox != null) {
          checkBox.Visibility = expander.IsExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// Replaces the list box's SelectionChanged delegate. If the item at e.Index is one of the
    /// VegasRenderOption objects added through AddItem, its new state is saved at once. Every other
    /// item goes to the original delegate by DynamicInvoke, so the dialog's own options keep
    /// working.
    /// </summary>
    private void RenderOptionsBox_SelectionChanged(object sender, System.Windows.Forms.ItemCheckEventArgs e) {
      if (((System.Windows.Forms.CheckedListBox.ObjectCollection)GetPropertyValue(sender, "Items"))[e.Index] is VegasRenderOption renderOption) {
        renderOption.IsChecked = e.NewValue == System.Windows.Forms.CheckState.Checked;
        SetBoolSetting(renderOption);
      } else {
        renderOptionsBoxSelectionHandler?.DynamicInvoke(new[] { sender, e });
      }
    }

    /// <summary>
    /// Runs the caller's handler first with a fresh RoutedEventArgs. If that handler sets Handled,
    /// the form's original m_renderButton_Click is skipped and the render does not start through
    /// it.
    /// </summary>
    private void RenderButton_Click(object sender, EventArgs e) {
      System.Windows.RoutedEventArgs args = new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent);
      newRenderButtonClickHandler?.Invoke(sender, args);
      if (!args.Handled) {
        oldRenderButtonClickHandler?.Invoke(sender, e);
      }
    }

    #region Reflection

    /// <summary>
    /// Invokes a non-public instance method with no parameters. It returns null when the object is
    /// null or the method isn't found.
    /// </summary>
    object CallMethod(object obj, string methodName) {
      System.Reflection.MethodInfo method = (obj?.GetType().GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));
      if (method == null) return null;
      return method.Invoke(obj, null);
    }

    /// <summary>
    /// Looks up only non-public instance fields. A dotted path such as a.b walks one segment at a
    /// time, and a missing segment yields null, which every later step passes through.
    /// </summary>
    object GetFieldValue(object obj, string propertyName) {
      if (obj == null) return null;
      var properties = propertyName.Split('.');
      if (properties.Length == 1) {
        return obj.GetType().GetField(propertyName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(obj);
      } else {
        for (int i = 0; i < properties.Length; ++i) {
          obj = GetFieldValue(obj, properties[i]);
        }
        return obj;
      }
    }

    /// <summary>
    /// Tries a public property first and then a public field of the same name. Dotted paths are
    /// walked segment by segment, and null propagates to the end.
    /// </summary>
    object GetPropertyValue(object obj, string propertyName) {
      if (obj == null) return null;
      var properties = propertyName.Split('.');
      if (properties.Length == 1) {
        System.Reflection.PropertyInfo property = obj.GetType().GetProperty(propertyName);
        if (property != null) {
          return property.GetValue(obj, null);
        }
        System.Reflection.FieldInfo field = obj.GetType().GetField(propertyName);
        if (field != null) {
          return field.GetValue(obj);
        }
        return null;
      } else {
        for (int i = 0; i < properties.Length; ++i) {
          obj = GetPropertyValue(obj, properties[i]);
        }
        return obj;
      }
    }

    void SetPropertyValue(object obj, string propertyName, object value) {
      if (obj == null) return;
      obj.GetType().GetProperty(propertyName)?.SetValue(obj, value, null);
    }

    /// <summary>
    /// Scans the form's private m_options array for the element whose Type property, converted to a
    /// string, equals name. It returns null when nothing matches.
    /// </summary>
    object GetFormRenderOption(string name) {
      if (DialogForm == null) return null;
      if (!(GetFieldValue(DialogForm, "m_options") is Array array)) return null;
      for (int i = 0; i < array.Length; ++i) {
        object option = array.GetValue(i);
        if (Equals(name, GetPropertyValue(option, "Type")?.ToString())) {
          return option;
        }
      }
      return null;
    }

    bool IsVegas19RenderOptionChecked(string name) {
      Type renderOptionType = Type.GetType("ScriptPortal.Vegas.RenderAsOption, RenderAsDialog");
      if (renderOptionType == null) return false;
      // Enum.GetNames and Enum.GetValues return members in the same order, so the index of the
      // name also selects its value. For example, name RAO_RENDER_LOOP_REGION at index i maps to
      // GetValues()[i].
      int i = Array.IndexOf(Enum.GetNames(renderOptionType), name);
      if (i < 0) return false;
      object renderOption = Enum.GetValues(renderOptionType).GetValue(i);
      // The lookup goes through the dialog's m_data object: GetRenderOption(enumValue) returns the
      // option, whose IsChecked() gives the answer. Any missing step returns false.
      TryGetVegasValue(DialogWindow, "m_data", out object dialogData);
      System.Reflection.MethodInfo getOptionMethod = dialogData?.GetType().GetMethod("GetRenderOption");
      if (getOptionMethod == null) return false;
      object option = getOptionMethod.Invoke(dialogData, new[] { renderOption });
      System.Reflection.MethodInfo isCheckedMethod = option?.GetType().GetMethod("IsChecked");
      if (isCheckedMethod == null) return false;
      return (bool)isCheckedMethod.Invoke(option, new object[] { });
    }
    #endregion

    /// <summary>
    /// Adds the option once, first loading its saved state through GetBoolSetting. When any layout
    /// step fails, the method returns before the option is appended to renderOptions, so OnClosing
    /// will never save it.
    /// </summary>
    public void AddRenderOption(VegasRenderOption renderOption) {
      if (renderOptions.Contains(renderOption)) return;
      renderOption.IsChecked = GetBoolSetting(renderOption);
      if (DialogWindow != null) {
        System.Windows.Controls.Expander metadataExpander = (System.Windows.Controls.Expander)DialogWindow.FindName("MetadataExpander");
        // Only the older WPF layout places MetadataExpander inside a DockPanel. When there is no
        // panel, the option is added through the dialog data's option list instead.
        System.Windows.Controls.DockPanel panel = metadataExpander?.Parent as System.Windows.Controls.DockPanel;
        if (panel != null) {
          // Vegas < 19
          int index = panel.Children.IndexOf(metadataExpander);
          // The new checkbox copies the Style of the child just before the expander. At index 0
          // there is no such sibling, so nothing is added.
          if (index < 1) return;
          // The checkbox is inserted at the expander's index, which places it between the previous
          // sibling and the expander.
          System.Windows.Controls.CheckBox checkBox = new System.Windows.Controls.CheckBox() {
            Name = renderOption.ElementName,
            IsEnabled = renderOption.IsEnabled,
            IsChecked = renderOption.IsEnabled && renderOption.IsChecked,
            Style = ((System.Windows.FrameworkElement)panel.Children[index - 1]).Style,
            Content = renderOption.Label,
          };
          panel.Children.Insert(index, checkBox);
          // Registering the name is what lets OnClosing and renderOptions_Expanded find this
          // checkbox again through FindName(ElementName).
          panel.RegisterName(checkBox.Name, checkBox);
          if (!renderOption.AlwaysVisible) {
            // make invisible when collapsed
            System.Windows.Controls.Expander expander = DialogWindow.FindName("RenderOptionsExpander") as System.Windows.Controls.Expander;
            if (expander != null) {
              // Unsubscribing before subscribing keeps exactly one handler per event when several
              // options are added to the same dialog.
              expander.Expanded -= renderOptions_Expanded;
              expander.Expanded += renderOptions_Expanded;
              expander.Collapsed -= renderOptions_Expanded;
              expander.Collapsed += renderOptions_Expanded;
              checkBox.Visibility = expander.IsExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
          } else {
            checkBox.Visibility = System.Windows.Visibility.Visible;
          }
        } else {
          // Vegas 19
          var iface = new Vegas19RenderOptionInterface(renderOption);
          // On failure the method returns, and the option is not recorded.
          if (!iface.AddOption(DialogWindow)) return;
        }
      } else if (DialogForm != null) {
        System.Windows.Forms.Control renderOptionsBox = DialogForm.Controls.Find("m_renderOptionsBox", true).FirstOrDefault();
        if (renderOptionsBox != null) {
          System.Windows.Forms.CheckedListBox.ObjectCollection collection = GetPropertyValue(renderOptionsBox, "Items") as System.Windows.Forms.CheckedListBox.ObjectCollection;
          // The count before adding equals the index the new item gets when AddItem appends it,
          // with -1 as its last argument. That index is passed to DisableItem.
          int prevItems = -1;
          if (collection != null) {
            prevItems = collection.Count;
          }
          // AddItem and DisableItem are looked up by reflection on the options box control. If
          // either is missing, ?. skips the call.
          renderOptionsBox.GetType().GetMethod("AddItem")?.Invoke(renderOptionsBox, new object[] { renderOption, renderOption.IsChecked ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked, -1 });
          if (!renderOption.IsEnabled && prevItems >= 0) {
            renderOptionsBox.GetType().GetMethod("DisableItem")?.Invoke(renderOptionsBox, new object[] { prevItems });
          }
          // With more than 7 existing items, the box is moved up so that the longer list fits.
          // Example: client height 600, 8 previous items, box height 100 gives maxY = 600 - 2 -
          // 15*9 - 100 = 363.
          if (prevItems > 7) {
            int maxY = DialogForm.ClientSize.Height - 2 - 15 * (prevItems + 1) - renderOptionsBox.Height;
            System.Windows.Forms.CheckedListBox checkListBox = renderOptionsBox.GetType().GetField("m_checkListBox", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(renderOptionsBox) as System.Windows.Forms.CheckedListBox;
            if (checkListBox != null) {
              // When the inner m_checkListBox can be read, its real height replaces the
              // 15-pixels-per-row estimate.
              maxY = DialogForm.ClientSize.Height - 2 - checkListBox.Height - renderOptionsBox.Height;
            }
            // Math.Min only ever moves the box up, never down.
            renderOptionsBox.Location = new System.Drawing.Point(renderOptionsBox.Location.X, Math.Min(maxY, renderOptionsBox.Location.Y));
          }
        }
      }

      // This is reached on the WinForms path even when the options box wasn't found.
      renderOptions.Add(renderOption);
    }

    /// <summary>
    /// Calls the dialog's private GetBoolSetting(string, bool, bool), or the same method on its
    /// Data member when the dialog has none. The arguments are the option's Name, its current
    /// IsChecked and true. It returns false when neither method exists.
    /// </summary>
    public bool GetBoolSetting(VegasRenderOption renderOption) {
      // The object cast gives ?? a common type for a Window and a Form.
      object thisObj = DialogWindow ?? (object)DialogForm;
      if (thisObj == null) return false;
      var method = thisObj.GetType().GetMethod("GetBoolSetting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(bool), typeof(bool) }, null);
      if (method == null) {
        if (TryGetVegasValue(thisObj, "Data", out object data)) {
          method = data.GetType().GetMethod("GetBoolSetting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(bool), typeof(bool) }, null);
          thisObj = data;
        }
        if (method == null) return false;
      }
      return (bool)method.Invoke(thisObj, new object[] { renderOption.Name, renderOption.IsChecked, true });
    }

    /// <summary>
    /// Same lookup as GetBoolSetting, but it writes the option's current IsChecked. It does nothing
    /// when neither the dialog nor Data has SetBoolSetting.
    /// </summary>
    public void SetBoolSetting(VegasRenderOption renderOption) {
      object thisObj = DialogWindow ?? (object)DialogForm;
      if (thisObj == null) return;
      var method = thisObj.GetType().GetMethod("SetBoolSetting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(bool), typeof(bool) }, null);
      if (method == null && TryGetVegasValue(thisObj, "Data", out object data)) {
        method = data.GetType().GetMethod("SetBoolSetting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(bool), typeof(bool) }, null);
        thisObj = data;
      }
      method?.Invoke(thisObj, new object[] { renderOption.Name, renderOption.IsChecked, true });
    }

    /// <summary>
    /// Binds a non-public instance method by name. With throwOnBindFailure set to false, a
    /// signature that doesn't fit delegateType yields null instead of an exception.
    /// </summary>
    System.Delegate GetDelegate(Type delegateType, object obj, string methodName) {
      if (obj == null || methodName == null) return null;
      System.Reflection.MethodInfo method = obj.GetType().GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      if (method == null) return null;
      return System.Delegate.CreateDelegate(delegateType, obj, method, false);
    }

    /// <summary>
    /// Places the caller's handler ahead of the dialog's own Render button click handler.
    /// </summary>
    public void HookRenderButton(System.Windows.RoutedEventHandler handler) {
      if (DialogWindow != null) {
        System.Windows.FrameworkElement showAllOptionsCheckBox = DialogWindow.FindName("ShowAllOptionsCheckBox") as System.Windows.FrameworkElement;
        if (showAllOptionsCheckBox == null) return;
        System.Windows.Controls.Grid grid = System.Windows.LogicalTreeHelper.GetParent(showAllOptionsCheckBox) as System.Windows.Controls.Grid;
        if (grid == null || grid.Children.Count < 2) return;
        // The Render button is taken to be the second child of the Grid that contains
        // ShowAllOptionsCheckBox. The method returns quietly if that shape isn't found.
        System.Windows.Controls.Button renderButton = grid.Children[1] as System.Windows.Controls.Button;
        if (renderButton == null) return;
        System.Windows.RoutedEventHandler existingClickHandler = (System.Windows.RoutedEventHandler)GetDelegate(typeof(System.Windows.RoutedEventHandler), DialogWindow, "RenderButton_Click");
        if (existingClickHandler != null) {
          // Removing and re-adding the dialog's handler puts the caller's handler first. A routed
          // handler that marks the event Handled stops the later default-subscribed handler on the
          // same button.
          renderButton.Click -= existingClickHandler;
          renderButton.Click += handler;
          renderButton.Click += existingClickHandler;
        } else {
          renderButton.Click += handler;
        }
      } else if (DialogForm != null) {
        // On forms the click goes through RenderButton_Click, which can keep the original handler
        // from running. Without an original handler, the wrapper runs only the new one.
        if (!(DialogForm.Controls.Find("m_renderButton", true).FirstOrDefault() is System.Windows.Forms.Button renderButton)) return;
        // On forms, the original handler is the form's private m_renderButton_Click, bound to the
        // form instance.
        EventHandler existingClickHandler = (EventHandler)GetDelegate(typeof(EventHandler), DialogForm, "m_renderButton_Click");
        if (existingClickHandler != null) {
          renderButton.Click -= existingClickHandler;
          renderButton.Click += RenderButton_Click;
          oldRenderButtonClickHandler = existingClickHandler;
          newRenderButtonClickHandler = handler;
        } else {
          renderButton.Click += RenderButton_Click;
          newRenderButtonClickHandler = handler;
        }
      }
    }

    /// <summary>
    /// Maps WPF buttons and icons to WinForms for form dialogs. Unmapped buttons fall back to OK
    /// and unmapped icons to None. Any result other than OK, Cancel, Yes or No comes back as None.
    /// On the WPF path the dialog window is the owner.
    /// </summary>
    public System.Windows.MessageBoxResult MessageBox(string text, string caption, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage icon) {
      if (DialogForm != null) {
        System.Windows.Forms.MessageBoxButtons formButtons = System.Windows.Forms.MessageBoxButtons.OK;
        switch (buttons) {
          case System.Windows.MessageBoxButton.OK: formButtons = System.Windows.Forms.MessageBoxButtons.OK; break;
          case System.Windows.MessageBoxButton.OKCancel: formButtons = System.Windows.Forms.MessageBoxButtons.OKCancel; break;
          case System.Windows.MessageBoxButton.YesNo: formButtons = System.Windows.Forms.MessageBoxButtons.YesNo; break;
          case System.Windows.MessageBoxButton.YesNoCancel: formButtons = System.Windows.Forms.MessageBoxButtons.YesNoCancel; break;
        }
        System.Windows.Forms.MessageBoxIcon formIcon = System.Windows.Forms.MessageBoxIcon.None;
        switch (icon) {
          case System.Windows.MessageBoxImage.Exclamation: formIcon = System.Windows.Forms.MessageBoxIcon.Exclamation; break;
          case System.Windows.MessageBoxImage.Hand: formIcon = System.Windows.Forms.MessageBoxIcon.Hand; break;
          case System.Windows.MessageBoxImage.Asterisk: formIcon = System.Windows.Forms.MessageBoxIcon.Asterisk; break;
        }
        System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(text, caption, formButtons, formIcon);
        switch (result) {
          case System.Windows.Forms.DialogResult.OK: return System.Windows.MessageBoxResult.OK;
          case System.Windows.Forms.DialogResult.Cancel: return System.Windows.MessageBoxResult.Cancel;
          case System.Windows.Forms.DialogResult.Yes: return System.Windows.MessageBoxResult.Yes;
          case System.Windows.Forms.DialogResult.No: return System.Windows.MessageBoxResult.No;
          default: return System.Windows.MessageBoxResult.None;
        }
      } else {
        return System.Windows.MessageBox.Show(DialogWindow, text, caption, buttons, icon);
      }
    }

    public bool IsVideoPrerender {
      get {
        if (DialogWindow != null) {
          object result = GetPropertyValue(DialogWindow, "IsVideoPrerender");
          if (result == null) {
            // This fallback reads the private m_isVideoPrerender field of the dialog's Data
            // object. When both lookups give null, the result is false.
            result = GetFieldValue(GetPropertyValue(DialogWindow, "Data"), "m_isVideoPrerender");
            if (result == null) {
              return false;
            }
          }
          return (bool)result;
        } else if (DialogForm != null) {
          return (bool)GetFieldValue(DialogForm, "m_isVideoPrerender");
        } else {
          return false;
        }
      }
    }

    public System.Windows.Window DialogWindow { get; private set; }
    /// <summary>
    /// The WPF type ScriptPortal.Vegas.RenderAsDialog always reports true. On forms, a non-null
    /// m_renderArgs field counts as true. With no dialog, the result is null.
    /// </summary>
    public bool? DialogResult {
      get {
        if (DialogWindow != null) {
          if (DialogWindow.GetType().FullName == "ScriptPortal.Vegas.RenderAsDialog") {
            return true;
          }
          return DialogWindow.DialogResult;
        } else if (DialogForm != null) {
          return GetFieldValue(DialogForm, "m_renderArgs") != null;
        }
        return null;
      }
    }
    public System.Windows.Forms.Form DialogForm { get; private set; }
    public string OutputFile {
      get {
        if (DialogWindow != null) {
          // Reads an OutputFile property or field, and if neither exists, calls a non-public
          // OutputFile() method.
          if (!TryGetVegasValue(DialogWindow, "OutputFile", out string result)) {
            result = (string)CallMethod(DialogWindow, "OutputFile");
          }
          return result;
        } else if (DialogForm != null) {
          return (string)CallMethod(DialogForm, "OutputFile");
        } else {
          return null;
        }
      }
    }
    public IntPtr Handle { get; private set; }
    public bool? HideFileOptions {
      get {
        if (DialogWindow != null) {
          // The as-cast gives null both when the member is missing and when it isn't a bool.
          return GetPropertyValue(DialogWindow, "HideFileOptions") as bool?;
        } else if (DialogForm != null) {
          return GetFieldValue(DialogForm, "m_hideFileOptions") as bool?;
        } else {
          return null;
        }
      }
    }
    public bool IsVideo => GetSelectedPlateProperty<bool>("IsVideo");
    public string SelectedFolder {
      get {
        if (DialogWindow != null) {
          return GetPropertyValue(DialogWindow, "SelectedFolder") as string;
        } else if (DialogForm != null) {
          // Forms have no folder member, so the folder is derived from the directory of
          // OutputFile().
          return System.IO.Path.GetDirectoryName((string)CallMethod(DialogForm, "OutputFile"));
        } else {
          return null;
        }
      }
    }
    public double VideoFrameRate => GetSelectedPlateProperty<double>("VideoFrameRate");

    public bool RenderLoopRegion {
      get {
        if (DialogWindow != null) {
          // If either property is missing, both values are taken from the fallbacks instead. The
          // project flag comes from m_data.m_projectHasLoopRegion, and the render flag from the
          // dialog data's RAO_RENDER_LOOP_REGION option.
          if (!TryGetVegasValue(DialogWindow, "ProjectHasLoopRegion", out bool projectHasLoopRegion) || !TryGetVegasValue(DialogWindow, "RenderLoopRegion", out bool renderLoopRegion)) {
            TryGetVegasValue(DialogWindow, "m_data.m_projectHasLoopRegion", out projectHasLoopRegion);
            renderLoopRegion = IsVegas19RenderOptionChecked("RAO_RENDER_LOOP_REGION");
          }
          return projectHasLoopRegion && renderLoopRegion;
        } else if (DialogForm != null) {
          // On forms, the result is the private project flag combined with the Enabled property of
          // the form's RAO_RENDER_LOOP_REGION option.
          return (bool)GetFieldValue(DialogForm, "m_projectHasLoopRegion") && (bool)GetPropertyValue(GetFormRenderOption("RAO_RENDER_LOOP_REGION"), "Enabled");
        } else {
          return false;
        }
      }
    }
    /// <summary>
    /// Resolves a dotted path on obj and reports whether every segment was found, setting value to
    /// default otherwise. A found value is cast to T, so a type mismatch throws instead of
    /// returning false.
    /// </summary>
    static bool TryGetVegasValue<T>(object obj, string path, out T value) {
      if (obj == null) {
        value = default;
        return false;
      }
      string[] properties = path.Split('.');
      if (properties.Length == 1) {
        // For a single segment, a public property is tried first, then a field of any visibility.
        System.Reflection.PropertyInfo property = obj.GetType().GetProperty(path);
        if (property != null) {
          value = (T)property.GetValue(obj, null);
          return true;
        }
        System.Reflection.FieldInfo field = obj.GetType().GetField(path, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
        if (field != null) {
          value = (T)field.GetValue(obj);
          return true;
        }
        value = default;
        return false;
      } else {
        // Every segment except the last is resolved as object. For m_data.m_projectHasLoopRegion,
        // m_data is read first, and the final segment is resolved on it with type T.
        for (int i = 0; i < properties.Length - 1; ++i) {
          if (!TryGetVegasValue<object>(obj, properties[i], out obj)) {
            value = default;
            return false;
          }
        }
        return TryGetVegasValue(obj, properties[properties.Length - 1], out value);
      }
    }
    T GetSelectedPlateProperty<T>(string propertyPath) {
      if (DialogWindow != null) {
        T result = default;
        // Reads the path from the selected template plate, falling back to the selected item of
        // the private m_templateListBox. When both fail, the result is default(T).
        if (!TryGetVegasValue<T>(DialogWindow, "SelectedPlate." + propertyPath, out result)) {
          TryGetVegasValue<T>(DialogWindow, "m_templateListBox.SelectedItem." + propertyPath, out result);
        }
        return result;
      } else if (DialogForm != null) {
        // Forms read SelectedItem plus the path from the form's private m_templateListBox.
        return (T)GetPropertyValue(GetFieldValue(DialogForm, "m_templateListBox"), "SelectedItem." + propertyPath);
      } else {
        return default;
      }
    }

    /// <summary>
    /// For WPF, this resolves SelectedPlate.Parent.Renderer.ClassID, or the same path under
    /// m_templateListBox.SelectedItem.
    /// </summary>
    public Guid RendererClassId => GetSelectedPlateProperty<Guid>("Parent.Renderer.ClassID");

    /// <summary>
    /// Always null for WinForms dialogs, and also when no element named FolderBox is a ComboBox.
    /// </summary>
    public System.Windows.Controls.ComboBox WpfFolderBox => DialogWindow?.FindName("FolderBox") as System.Windows.Controls.ComboBox;
  }
}
