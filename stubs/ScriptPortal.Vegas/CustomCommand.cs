// Stand-in for the Vegas Pro custom command API (ScriptPortal.Vegas). The host raises Invoked and
// MenuPopup through Invoke and PopupMenu.
using System;
using System.Collections.Generic;

namespace ScriptPortal.Vegas
{
    public enum CommandCategory { Tools, ToolBarOnly }

    public class CustomCommand
    {
        private readonly List<CustomCommand> children = new List<CustomCommand>();

        public CustomCommand(CommandCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        public CommandCategory Category { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public string MenuItemName { get; set; }
        public string MenuSelectMessage { get; set; }
        public string IconFile { get; set; }
        public bool CanAddToMenu { get; set; } = true;
        public bool Enabled { get; set; } = true;

        public event EventHandler Invoked;
        public event EventHandler MenuPopup;

        public void AddChild(CustomCommand child)
        {
            children.Add(child);
        }

        /// <summary>
        /// The host's part: the user chose the command.
        /// </summary>
        public void Invoke()
        {
            OnInvoked(EventArgs.Empty);
        }

        /// <summary>
        /// The host's part: the command's menu is about to show.
        /// </summary>
        public void PopupMenu()
        {
            OnMenuPopup(EventArgs.Empty);
        }

        protected virtual void OnInvoked(EventArgs args)
        {
            Invoked?.Invoke(this, args);
        }

        protected virtual void OnMenuPopup(EventArgs args)
        {
            MenuPopup?.Invoke(this, args);
        }
    }
}
