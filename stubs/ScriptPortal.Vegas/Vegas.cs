// Stand-in for the Vegas Pro host application object (ScriptPortal.Vegas). It keeps a project and
// the cursor and lets a host raise the application events; windows, rendering and plug-ins are
// not rebuilt.
using System;
using System.Windows.Forms;

namespace ScriptPortal.Vegas
{
    public delegate void RenderStatusEventHandler(object sender, RenderStatusEventArgs args);

    public enum RenderStatus { Rendering, Complete, Canceled, Failed }

    public class RenderStatusEventArgs : EventArgs
    {
        public RenderStatusEventArgs(RenderStatus status, int percentComplete)
        {
            Status = status;
            PercentComplete = percentComplete;
        }

        public RenderStatus Status { get; private set; }
        public int PercentComplete { get; private set; }
    }

    /// <summary>
    /// Class ids of the host's file renderers; the stand-in only needs distinct values.
    /// </summary>
    public static class Renderer
    {
        public static readonly Guid CLSID_CSfMXFRenderFileClass_P2 = new Guid("6d6a3f2c-1b1e-4c55-9a52-3c8b2f0e7a01");
        public static readonly Guid CLSID_CSfQT7RenderFileClass = new Guid("6d6a3f2c-1b1e-4c55-9a52-3c8b2f0e7a02");
    }

    public interface ICustomCommandModule
    {
        void InitializeModule(Vegas vegas);
        System.Collections.ICollection GetCustomCommands();
    }

    public class Transport
    {
        public Timecode LoopRegionLength { get; set; } = new Timecode();
    }

    public class Vegas
    {
        public Vegas(string longAppName)
        {
            LongAppName = longAppName;
            Project = new Project();
        }

        /// <summary>
        /// The host's COM side; only the undo block check switch is used.
        /// </summary>
        public static class COM
        {
            public static void SuppressUndoBlockCheck(bool suppress)
            {
            }
        }

        public string LongAppName { get; private set; }
        public Project Project { get; private set; }
        // Stands for Vegas Pro's main window: a plain form that is never shown.
        public IWin32Window MainWindow { get; } = new Form();
        public Timecode Cursor { get; set; } = new Timecode();
        public PlugInNode VideoFX { get; } = new PlugInNode("VideoFX");
        public Transport Transport { get; } = new Transport();

        public bool NewProject(bool promptSave, bool showDialog)
        {
            Project = new Project();
            ProjectClosed?.Invoke(this, EventArgs.Empty);
            ProjectOpened?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Exit()
        {
        }

        /// <summary>
        /// Asks the host to stop the running render; the host raises RenderFinished later, through
        /// RaiseRenderFinished.
        /// </summary>
        public void CancelAsynchronousTasks()
        {
        }

        public void ShowError(string message)
        {
        }

        public event EventHandler AppInitialized;
        public event EventHandler ProjectOpened;
        public event EventHandler ProjectClosed;
        public event EventHandler RenderStarted;
        public event RenderStatusEventHandler RenderProgress;
        public event RenderStatusEventHandler RenderFinished;

        // The host's part: raise the application events.
        public void RaiseAppInitialized() => AppInitialized?.Invoke(this, EventArgs.Empty);
        public void RaiseRenderStarted() => RenderStarted?.Invoke(this, EventArgs.Empty);
        public void RaiseRenderProgress(int percent) => RenderProgress?.Invoke(this, new RenderStatusEventArgs(RenderStatus.Rendering, percent));
        public void RaiseRenderFinished(RenderStatus status) => RenderFinished?.Invoke(this, new RenderStatusEventArgs(status, 100));
    }

    /// <summary>
    /// Groups the changes made inside it into one undo entry; the stand-in keeps no undo history.
    /// </summary>
    public class UndoBlock : IDisposable
    {
        public UndoBlock(string name)
        {
        }

        public void Dispose()
        {
        }
    }
}
