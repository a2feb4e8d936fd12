/*
 * Hosts WPF visuals as child windows of a native parent window and routes native messages to them.
 * CreateGui runs Init once to create or reuse the Application and load the shared resource
 * dictionary, builds a visual from a type name, and wraps it in an HwndSource whose SourceHook
 * handles messages for that window. A thread-wide GetMessage hook is installed when the first
 * source is created and removed when the last one is disposed. The hook redirects mouse-wheel
 * messages to the window under the cursor and passes Ctrl+key presses to weakly held shortcut
 * listeners. Destroy handlers are stored per window handle and run on WM_DESTROY.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// A class for GUI-related operations.
    /// </summary>
    public static class GraideGui
    {
        /// <summary>
        /// Resource key of the brush used outside the dialog.
        /// </summary>
        private const string outsideBrushKey = "OutsideBrush";
        
        /// <summary>
        /// Block while dispatching events to the GUI until the message queue is empty.
        /// </summary>
        internal static void DoEvents()
        {
            // The initial value is overwritten by each PeekMessage call.
            var msg = new Win32.MSG();
            // PM_REMOVE takes each message off the queue, so the loop ends once the queue is
            // empty. The zero handle and the 0,0 range match every window of this thread and every
            // message. Messages posted while dispatching are handled before this returns.
            while (SafeNativeMethods.PeekMessage(out msg, IntPtr.Zero, 0, 0, Win32.PM_REMOVE))
            {
                SafeNativeMethods.TranslateMessage(ref msg);
                SafeNativeMethods.DispatchMessage(ref msg);
            }
        }
        
        #region Local private types
        
        /// <summary>
        /// An item representing a global key-up listener.
        /// </summary>
        private class GlobalShortcutItem
        {
            /// <summary>
            /// Compared directly with the WM_KEYDOWN wParam, which is a virtual-key code, so a
            /// letter has to be given in upper case, e.g. 'S' rather than 's'.
            /// </summary>
            public char key;
            /// <summary>
            /// A weak reference, so registering does not keep the listener alive. Entries whose
            /// listener has been collected are removed by PurgeShortcutItems and by MessageProc.
            /// </summary>
            public WeakReference listenerReference;
        }
        
        #endregion
        #region Private message handling
        
        /// <summary>
        /// The WH_GETMESSAGE callback for this thread. It sees each message as it is retrieved and
        /// can rewrite it in place through lParam before it is dispatched.
        /// </summary>
        private static System.IntPtr MessageProc(int code, System.IntPtr wParam, System.IntPtr lParam)
        {
            // By hook convention only code 0 is inspected; any other code goes straight to
            // CallNextHookEx below.
            if (code == 0)
            {
                // Works on a copy of the MSG; changes reach the real message only through the
                // StructureToPtr calls.
                var msg = (Win32.MSG)Marshal.PtrToStructure(lParam, typeof(Win32.MSG));
                if (msg.message == Win32.WM_MOUSEWHEEL)
                {
                    // Mouse wheel "focus follows mouse": If the dialog doesn't
                    // have the focus, find the dialog instance under the mouse
                    // and send the message to that instance.
                    var pos = new Win32.POINT();
                    // The wheel lParam holds screen coordinates, sign-extended so that positions
                    // left of or above the primary monitor stay negative, e.g. a low word of
                    // 0xFFF6 becomes -10.
                    pos.x = Win32.GetXLParam(msg.lParam);
                    pos.y = Win32.GetYLParam(msg.lParam);
                    var handleUnderMouse = SafeNativeMethods.WindowFromPoint(pos);
                    // Redirection is skipped when no window is under the cursor, when that window
                    // is already the target, or when some window has captured the mouse, so a drag
                    // in progress keeps its wheel input.
                    if (handleUnderMouse != IntPtr.Zero
                        && handleUnderMouse != msg.hwnd
                        && SafeNativeMethods.GetCapture() == IntPtr.Zero)
                    {
                        msg.hwnd = handleUnderMouse;
                        // Writing the changed hwnd back into the hooked message makes dispatch
                        // deliver it to the window under the mouse.
                        Marshal.StructureToPtr(msg, lParam, true);
                    }
                }
                else if (msg.message == Win32.WM_KEYDOWN
                    && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                    && globalShortcuts.Count > 0)
                {
                    // Check whether this keystroke is the ctrl+key activation
                    // keystroke of any global shortcut, and trigger it.
                    var handled = false;
                    // Walking backwards lets dead entries be removed inside the loop without
                    // skipping the next one. Later registrations are tried first, and every
                    // matching listener gets the key, not just the first.
                    for (var i = globalShortcuts.Count - 1; i >= 0; --i)
                    {
                        if (msg.wParam == new IntPtr(globalShortcuts[i].key))
                        {
                            var listener = globalShortcuts[i].listenerReference.Target;
                            if (listener == null)
                            {
                                globalShortcuts.RemoveAt(i);
                            }
                            else
                            {
                                var listenerVisual = listener as UIElement;
                                // Listeners that are not UIElements always get the shortcut.
                                // UIElement listeners get it only while keyboard focus is inside
                                // them.
                                if (listenerVisual == null || listenerVisual.IsKeyboardFocusWithin)
                                {
                                    // The cast holds because entries are only added by
                                    // AddGlobalShortcutHandler, which takes an IShortcutListener.
                                    if (((IShortcutListener)listener).ProcessShortcut(globalShortcuts[i].key))
                                    {
                                        handled = true;
                                    }
                                }
                            }
                        }
                    }
                    if (handled)
                    {
                        // Squash the key press.
                        msg.wParam = IntPtr.Zero;
                        // The virtual-key code is replaced by 0, so the window that receives the
                        // key-down no longer sees the shortcut key.
                        Marshal.StructureToPtr(msg, lParam, true);
                    }
                }
            }
            // Called on every path, including after the message has been rewritten.
            return SafeNativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }
        
        /// <summary>
        /// Attached to each source by CreateGui. When the last source is gone, the thread hook is
        /// removed so MessageProc stops running until the next CreateGui.
        /// </summary>
        private static void hwndSource_Disposed(object sender, EventArgs e)
        {
            hwndSources.Remove((HwndSource)sender);
            if (hwndSources.Count == 0)
            {
                UninstallMessageHook();
            }
        }
        
        private static void InstallMessageHook()
        {
            // The guard makes repeated calls harmless and keeps at most one hook installed.
            if (messageHook == System.IntPtr.Zero)
            {
                // A thread-local hook (current thread id, no module handle), so only messages of
                // the GUI thread pass through MessageProc. The delegate comes from the static
                // messageProc field, which keeps it reachable while native code holds it.
                messageHook = SafeNativeMethods.SetWindowsHookEx(
                    Win32.WH_GETMESSAGE,
                    messageProc,
                    IntPtr.Zero,
                    SafeNativeMethods.GetCurrentThreadId());
            }
        }
        
        /// <summary>
        /// Drops entries whose listener has been collected. It runs before each registration, so
        /// the duplicate check does not see dead entries and the list does not grow without limit.
        /// </summary>
        private static void PurgeShortcutItems()
        {
            for (var i = globalShortcuts.Count - 1; i >= 0; --i)
            {
                if (!globalShortcuts[i].listenerReference.IsAlive)
                {
                    globalShortcuts.RemoveAt(i);
                }
            }
        }
        
        /// <summary>
        /// The per-window hook of every HwndSource made by CreateGui. Setting handled stops WPF's
        /// own processing and returns the given value to the sender of the message.
        /// </summary>
        private static IntPtr SourceHook(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;
            // 0x0008 is the MK_CONTROL bit in the wheel message's low word. Ctrl+wheel is
            // swallowed here so WPF never sees it.
            if (message == Win32.WM_MOUSEWHEEL && (wParam.ToInt64() & 0x0008) != 0)
            {
                // Block ctrl+wheel
                handled = true;
                // Ctrl+wheel is answered with zero, so WPF never sees it.
                return IntPtr.Zero;
            }
            else if (message == Win32.WM_GETDLGCODE)
            {
                // Send all keystrokes including tab and arrows to the dialog
                handled = true;
                // Dialog managers send WM_GETDLGCODE. Answering DLGC_WANTALLKEYS keeps Tab, the
                // arrow keys and similar keys for the hosted controls, so they are not used for
                // the parent's dialog navigation.
                return new IntPtr(Win32.DLGC_WANTALLKEYS);
            }
            else if (message == Win32.WM_DESTROY)
            {
                // Fire destroy handlers
                List<EventHandler> handlers;
                // Handlers are found by the handle they were registered under. The entry is
                // removed after it fires, so a later window that reuses the handle does not run
                // stale handlers.
                if (destroyHandlers.TryGetValue(handle, out handlers))
                {
                    foreach (var h in handlers)
                    {
                        // Each handler is called with a null sender. A handler that throws stops
                        // the rest, and the entry is then not removed.
                        h(null, EventArgs.Empty);
                    }
                    destroyHandlers.Remove(handle);
                }
            }
            else if (message == Win32.WM_HELP)
            {
                // Do custom help anchors
                var hi = (Win32.HELPINFO)Marshal.PtrToStructure(lParam, typeof(Win32.HELPINFO));
                var source = HwndSource.FromHwnd(handle);
                var visual = source.RootVisual as IGuiVisual;
                if (visual != null)
                {
                    // Converts the help point from screen coordinates to root-visual coordinates
                    // for the hit test.
                    var mousePos = source.RootVisual.PointFromScreen(new Point(hi.MousePos.x, hi.MousePos.y));
                    var hitTestResults = VisualTreeHelper.HitTest(source.RootVisual, mousePos);
                    if (hitTestResults != null)
                    {
                        // Walks up from the element hit to the root, and the first UIElement with
                        // a non-empty Uid picks the anchor. For example, a TextBlock with no Uid
                        // inside a Grid with Uid "Gain" shows help for "Gain".
                        for (var current = (DependencyObject)hitTestResults.VisualHit;
                            current != null;
                            current = VisualTreeHelper.GetParent(current))
                        {
                            var uiHit = current as UIElement;
                            if (uiHit != null)
                            {
                                if (!String.IsNullOrEmpty(uiHit.Uid))
                                {
                                    visual.ShowHelp(uiHit.Uid);
                                    handled = true;
                                    // Returning 1 (TRUE) reports that the help request was
                                    // processed.
                                    return new IntPtr(1);
                                }
                            }
                        }
                    }
                    // Nothing was hit, or no element on the path had a Uid, so general help is
                    // shown.
                    visual.ShowHelp(null);
                }
                // WM_HELP is consumed even when the root visual is not an IGuiVisual.
                handled = true;
                return new IntPtr(1);
            }
            else if (message == Win32.WM_USER)
            {
                // Reset dialog
                var visual = HwndSource.FromHwnd(handle).RootVisual as IGuiVisual;
                if (visual != null)
                {
                    // WM_USER sent to the hosted window resets it. The root visual decides what
                    // resetting means.
                    visual.Reset();
                }
                handled = true;
                return IntPtr.Zero;
            }
            else if (message == Win32.WM_KILLFOCUS)
            {
                // Restore focus to the main window
                for (IntPtr current = SafeNativeMethods.GetAncestor(handle, Win32.GA_PARENT); current != IntPtr.Zero; current = SafeNativeMethods.GetAncestor(current, Win32.GA_PARENT))
                {
                    // A new 256-character buffer is made for each ancestor; longer class names are
                    // cut off.
                    var sb = new StringBuilder(256);
                    // Finds the first ancestor whose window class has this name. Focus is pulled
                    // back only when it moved to exactly that window, because WM_KILLFOCUS carries
                    // the window gaining focus in wParam.
                    if (SafeNativeMethods.GetClassName(current, sb, sb.Capacity) > 0 && sb.ToString() == "Vegas.Class.Doc")
                    {
                        if (current == wParam)
                        {
                            // Focus returns to the hosted window and WPF skips the focus loss.
                            // Focus moving anywhere else passes through, and the walk stops at the
                            // first matching ancestor either way.
                            SafeNativeMethods.SetFocus(handle);
                            handled = true;
                        }
                        break;
                    }
                }
            }
            return IntPtr.Zero;
        }
        
        /// <summary>
        /// Called once the source list is empty. A later CreateGui installs the hook again.
        /// </summary>
        private static void UninstallMessageHook()
        {
            if (messageHook != System.IntPtr.Zero)
            {
                SafeNativeMethods.UnhookWindowsHookEx(messageHook);
                // Reset to zero so the guard in InstallMessageHook allows installing the hook
                // again.
                messageHook = System.IntPtr.Zero;
            }
        }
        #endregion // Private message handling
        #region Static public members
        
        /// <summary>
        /// Add a handler that will be called when the given object is destroyed.
        /// </summary>
        public static void AddDestroyHandler(DependencyObject dependencyObject, EventHandler handler)
        {
            if (dependencyObject == null)
            {
                throw new ArgumentNullException("dependencyObject");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            // The object must already be inside an HwndSource. Handlers are keyed by that window
            // handle, so all objects in one window share one list and all of it fires on that
            // window's WM_DESTROY.
            var hwndSource = PresentationSource.FromDependencyObject(dependencyObject) as HwndSource;
            if (hwndSource != null)
            {
                List<EventHandler> handlers = null;
                if (destroyHandlers.TryGetValue(hwndSource.Handle, out handlers) == false)
                {
                    handlers = new List<EventHandler>();
                    destroyHandlers.Add(hwndSource.Handle, handlers);
                }
                // Nothing prevents duplicates: a handler added twice is called twice.
                handlers.Add(handler);
            }
            else
            {
                throw new ArgumentException("The object has no HWND source.");
            }
        }
        
        /// <summary>
        /// Add a listener for the given global shortcut key.
        /// </summary>
        public static void AddGlobalShortcutHandler(char key, IShortcutListener listener)
        {
            PurgeShortcutItems();
            foreach (GlobalShortcutItem i in globalShortcuts)
            {
                // Only the same key with the same listener instance counts as a duplicate. One
                // listener can register several keys, and several listeners can share one key.
                if (i.key == key && i.listenerReference.Target == listener)
                {
                    return;
                }
            }
            globalShortcuts.Add(new GlobalShortcutItem { key = key, listenerReference = new WeakReference(listener) });
        }
        
        /// <summary>
        /// Create a GUI for a dll.
        /// </summary>
        public static IntPtr CreateGui(
            [MarshalAs(UnmanagedType.LPStr)] string name,
            IntPtr parentHandle,
            IntPtr parameter,
            out int minWidth,
            out int minHeight)
        {
            // Both outputs stay zero on every failure path.
            minWidth = 0;
            minHeight = 0;
            // Bad arguments return a zero handle without showing the error window.
            if (name == null || parentHandle == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            try
            {   
                // Load resource dictionary if not loaded yet
                if (Resources == null)
                {
                    // The first call sets up the Application with explicit shutdown, so closing
                    // WPF windows does not end the hosting process. Init sets Resources, so later
                    // calls skip this.
                    Init(parentHandle, ShutdownMode.OnExplicitShutdown); // runtime init
                }
                
                // Create WPF controls
                Visual visual = null;
                var assembly = Assembly.GetExecutingAssembly();
                // Registers this assembly's default string-table path. Repeat calls are ignored by
                // the duplicate check in AddResourceAssembly.
                Strings.AddResourceAssembly(assembly);
                // name must be a full type name in this assembly. For an unknown name, type is
                // null and the exception from InvokeMember is shown by the outer catch.
                var type = assembly.GetType(name);
                // Pending messages are pumped both before and after the visual is built.
                DoEvents();
                try
                {
                    // A constructor taking the parameter pointer is tried first. If no such
                    // constructor exists, InvokeMember throws MissingMethodException and the
                    // parameterless constructor is used.
                    visual = (Visual)type.InvokeMember(
                        null,
                        BindingFlags.CreateInstance,
                        null,
                        null,
                        new object[] { parameter });
                }
                catch (MissingMethodException)
                {
                    visual = (Visual)type.InvokeMember(
                        null,
                        BindingFlags.CreateInstance,
                        null,
                        null,
                        new object[] {});
                }
                DoEvents();
                
                // Get the minimum width and height
                var feVisual = visual as FrameworkElement;
                if (feVisual != null)
                {
                    // Rounds to the nearest pixel, e.g. a MinWidth of 120.4 gives 120 and 120.5
                    // gives 121.
                    minWidth = (int)(feVisual.MinWidth + 0.5);
                    minHeight = (int)(feVisual.MinHeight + 0.5);
                }
                
                // Convert for raw Win32
                var parameters = new HwndSourceParameters();
                parameters.HwndSourceHook = new HwndSourceHook(SourceHook);
                parameters.ParentWindow = parentHandle;
                parameters.WindowStyle = 0x50000000; // WS_CHILD | WS_VISIBLE
                // The window starts at zero size; the caller gets the minimum size through
                // minWidth and minHeight.
                parameters.SetSize(0, 0);
                var hwndSource = new HwndSource(parameters);
                // When Init found a Windows Forms parent, the brush holds that control's back
                // color. Otherwise the style dictionary's value is used if it is a
                // SolidColorBrush, or else mid grey.
                var backgroundBrush = Resources[outsideBrushKey] as SolidColorBrush;
                if (backgroundBrush != null)
                {
                    hwndSource.CompositionTarget.BackgroundColor = backgroundBrush.Color;
                }
                else
                {
                    hwndSource.CompositionTarget.BackgroundColor = Color.FromRgb(136, 136, 136);
                }
                hwndSource.RootVisual = visual;
                hwndSource.Disposed += hwndSource_Disposed;
                hwndSources.Add(hwndSource);
                
                // Only the first source installs the hook; InstallMessageHook would also ignore
                // repeat calls.
                if (hwndSources.Count == 1)
                {
                    // Add the message hook when we create the first GUI
                    InstallMessageHook();
                }
                
                // Notify the visual that its GUI has been created
                var guiVisual = visual as IGuiVisual;
                if (guiVisual != null)
                {
                    // Runs after the root visual is attached and the hook is installed, so the
                    // visual can use the source and its handle.
                    guiVisual.OnGuiCreated(hwndSource);
                }
                // The native handle of the new child window.
                return hwndSource.Handle;
            }
            catch (Exception e)
            {
                // Any failure while creating the GUI is shown modally and reported as a zero
                // handle.
                new ErrorWindow { Exception = e }.ShowDialog();
                return IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Initiate GUI subsystem and runtime.
        /// </summary>
        private static void Init(System.IntPtr parentHandle, ShutdownMode shutdownMode)
        {            
            // Create Application instance if not already done
            var app = Application.Current;
            // An existing Application is reused, but its ShutdownMode is still overwritten on
            // every call.
            if (app == null)
            {
                app = new Application();
            }
            app.ShutdownMode = shutdownMode;
            // If Resources is already set, Init has run before and only the shutdown mode changes.
            if (GraideGui.Resources != null)
            {
                return;
            }
            
            // Register the unhandled exception handler, but only if no other
            // loaded assembly provides its own error window.
            var found = false;
            var ourAssembly = Assembly.GetExecutingAssembly();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Looks in every other loaded assembly for a type with ErrorWindow's full name,
                // such as another loaded copy of this library. If one is found, this copy does not
                // register its handler.
                if (assembly != ourAssembly && assembly.GetType(typeof(ErrorWindow).FullName) != null)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                app.DispatcherUnhandledException += Application_DispatcherUnhandledException;
            }
            
            // Load default resources and manually loaded additional resources.
            GraideGui.Resources = (ResourceDictionary)Application.LoadComponent(Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Draverix/Graide/Gui/Styles/Graide.xaml"));
            // Control.FromHandle returns null unless the handle belongs to a Windows Forms control
            // in this process. In that case its back color, with alpha forced to 255, becomes the
            // outside brush.
            var parent = System.Windows.Forms.Control.FromHandle(parentHandle);
            if (parent != null)
            {
                GraideGui.Resources[outsideBrushKey] = new SolidColorBrush(Color.FromArgb(255, parent.BackColor.R, parent.BackColor.G, parent.BackColor.B));
            }
            // LoadCursor uses Resources.Add, which throws on a duplicate key. The early return
            // above keeps these two calls to one run.
            LoadCursor("GrabCursor", Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Resources/Grab.cur"));
            LoadCursor("GrabbingCursor", Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Resources/Grabbing.cur"));
            
            // Dynamic or rather custom resource loading logic
            if (shutdownMode == ShutdownMode.OnExplicitShutdown)
            {
                // In the hosted case, with explicit shutdown, each dictionary value is read once
                // between message pumps, so deferred resources are built now instead of on first
                // use.
                DoEvents();
                
                // Force loading all entries
                foreach (object res in GraideGui.Resources.Values)
                {
                }
                DoEvents();
            }
            
            // Add string resources
            Strings.AddResourceAssembly(Assembly.GetExecutingAssembly(), "Draverix/Graide/Gui/StringTables/");
        }
        
        /// <summary>
        /// Marking the exception handled lets the dispatcher keep running after the error window
        /// closes, instead of ending the application.
        /// </summary>
        private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            new ErrorWindow { Exception = e.Exception }.ShowDialog();
            e.Handled = true;
        }
        
        /// <summary>
        /// Find the closest logical ancestor of the indicted type.
        /// </summary>
        public static T FindLogicalAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null)
            {
                return null;
            }
            // The search starts at the parent, so current itself is never returned even when it is
            // a T. The result is null when the root is reached without a match.
            for (var parent = LogicalTreeHelper.GetParent(current); parent != null; parent = LogicalTreeHelper.GetParent(parent))
            {
                var typedParent = parent as T;
                if (typedParent != null)
                {
                    return typedParent;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Find the closest visual ancestor of the indicted type.
        /// </summary>
        public static T FindVisualAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null)
            {
                return null;
            }
            // Same walk as FindLogicalAncestor, but over the visual tree, so elements that are
            // only logically connected are not crossed.
            for (var parent = VisualTreeHelper.GetParent(current); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                var typedParent = parent as T;
                if (typedParent != null)
                {
                    return typedParent;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Load a .cur file from resource path to the UI resources with the given key.
        /// </summary>
        public static void LoadCursor(string resourceKey, Uri sourceUri)
        {
            // Needs Resources to be set by Init, and resourceKey must not already exist in it.
            Resources.Add(resourceKey, new Cursor(Application.GetResourceStream(sourceUri).Stream));
        }
        
        /// <summary>
        /// Remove a previously added destroy handler.
        /// </summary>
        public static void RemoveDestroyHandler(DependencyObject dependencyObject, EventHandler handler)
        {
            if (dependencyObject == null)
            {
                throw new ArgumentNullException("dependencyObject");
            }
            // A null handler is ignored here, although AddDestroyHandler rejects it.
            if (handler == null)
            {
                return;
            }
            var hwndSource = PresentationSource.FromDependencyObject(dependencyObject) as HwndSource;
            if (hwndSource != null)
            {
                List<EventHandler> handlers = null;
                if (destroyHandlers.TryGetValue(hwndSource.Handle, out handlers))
                {
                    // Removes one registration of the handler. The list stays in the dictionary,
                    // even if empty, until WM_DESTROY.
                    handlers.Remove(handler);
                }
            }
            else
            {
                throw new ArgumentException("The object has no HWND source.");
            }
        }
        
        /// <summary>
        /// Display a manual window with a file based on a language setting: &lt;filenamePrefix&gt;.&lt;current language&gt;.dll.
        /// </summary>
        public static ManualWindow ShowManual(string filenamePrefix, string uid)
        {
            // The language is appended right after the prefix, so the prefix carries its own
            // separator, e.g. "Manual." with language "de" gives "Manual.de.dll".
            string filename = filenamePrefix + Strings.Language + ".dll";
            string fallbackFilename = null;
            // A fallback is set only when the current language is not the default, e.g. "de" falls
            // back to "Manual.en.dll", while "en" gets no second try.
            if (Strings.Language != Strings.DefaultLanguage)
            {
                fallbackFilename = filenamePrefix + Strings.DefaultLanguage + ".dll";
            }
            return ShowManual(filename, fallbackFilename, uid);
        }
        
        /// <summary>
        /// Display a manual window.
        /// </summary>
        public static ManualWindow ShowManual(string filename, string fallbackFilename, string uid)
        {
            // The window uses the shared GUI resources merged with the manual-specific styles, so
            // both sets are available to the document.
            var manualWindow = new ManualWindow(new ResourceDictionary {
                MergedDictionaries = {
                    Resources,
                    (ResourceDictionary)Application.LoadComponent(Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Draverix/Graide/Gui/Styles/Manual.xaml"))
                }
            });
            var loaded = manualWindow.OpenDocument(filename);
            
            // Try English version if localized version not found
            if (!loaded && fallbackFilename != null)
            {
                loaded = manualWindow.OpenDocument(fallbackFilename);
            }
            
            // When neither file opens, the window is never shown and null is returned.
            if (!loaded)
            {
                return null;
            }
            
            manualWindow.Show();
            manualWindow.Activate();
            if (uid != null)
            {
                // The anchor is shown after the window is displayed and activated.
                manualWindow.ShowAnchor(uid);
            }
            return manualWindow;
        }
        
        /// <summary>
        /// Activate context-sensitive help mode for the Vegas window that owns the dialog.
        /// </summary>
        public static void VegasContextHelp(Visual visual)
        {
            if (visual == null)
            {
                return;
            }
            
            // Make sure no pending events prevent the context help from activating
            DoEvents();
            
            // The visual must be hosted in an HwndSource; its handle is used to find the root
            // owner window.
            var source = (HwndSource)PresentationSource.FromVisual(visual);
            var hwnd = Win32.GetRootOwner(source.Handle);
            // Sends WM_COMMAND with command identifier 32651 to the root owner. What it does is
            // decided by the receiving window. SendMessage waits until that window has processed
            // it.
            SafeNativeMethods.SendMessage(hwnd, Win32.WM_COMMAND, new IntPtr(32651), IntPtr.Zero);
        }
        #endregion // Static public members
        #region Static public properties
        
        /// <summary>
        /// The current resource dictionary.
        /// </summary>
        public static ResourceDictionary Resources
        {
            // Only Init assigns it, so a null value means Init has not run yet.
            get;
            private set;
        }
        #endregion
        #region Private static fields
        
        /// <summary>
        /// Destroy handlers per window handle.
        /// </summary>
        private static Dictionary<IntPtr, List<EventHandler>> destroyHandlers = new Dictionary<IntPtr, List<EventHandler>>();
        
        /// <summary>
        /// Registered global shortcuts.
        /// </summary>
        private static List<GlobalShortcutItem> globalShortcuts = new List<GlobalShortcutItem>();
        
        /// <summary>
        /// All created HWND sources.
        /// </summary>
        private static List<HwndSource> hwndSources = new List<HwndSource>();
        
        /// <summary>
        /// Handle of the installed message hook.
        /// </summary>
        private static IntPtr messageHook = IntPtr.Zero;
        
        /// <summary>
        /// The message hook callback, kept alive for the lifetime of the hook.
        /// </summary>
        private static Win32.HookProc messageProc = new Win32.HookProc(MessageProc);
        #endregion
    }
}
