/*
 * Wraps the host's custom command so each one gets a name built by Module from a type, localized
 * menu and status text, and an optional icon. A child command registers itself with its parent
 * when constructed, and AddChild is a shortcut for that constructor. Project and Vegas forward to
 * Module's shared host instance.
 */
using ScriptPortal.Vegas;

namespace Draverix.Extensions
{
    class Command : CustomCommand
    {
        public Command(CommandCategory category, System.Type commandType, string displayNameKey)
            : base(category, Module.MakeCommandName(commandType))
        {
            SetDisplayName(displayNameKey);
        }

        public Command(CommandCategory category, System.Type extensionType, string commandName, string displayNameKey)
            : base(category, Module.MakeCommandName(extensionType, commandName))
        {
            SetDisplayName(displayNameKey);
        }

        public Command(Command parent, string commandName, string displayNameKey)
            : base(parent.Category, commandName)
        {
            if (parent == null)
                throw new System.ArgumentNullException();
            SetDisplayName(displayNameKey);
            // The parent gets the child only after its display text is set, so it is registered
            // fully labelled.
            parent.AddChild(this);
        }

        public Command AddChild(string commandName, string displayNameKey)
        {
            return new Command(this, commandName, displayNameKey);
        }

        /// <summary>
        /// A key K is looked up as K + "Name" for the menu text and K + "Message" for the status
        /// text. DisplayName is the menu text with every ampersand removed, so "&amp;Split" becomes
        /// "Split". A null key falls back to the command name for both names and clears the
        /// message.
        /// </summary>
        public void SetDisplayName(string displayNameKey)
        {
            if (displayNameKey != null)
            {
                MenuItemName = Graide.Gui.Strings.Get(displayNameKey + "Name");
                MenuSelectMessage = Graide.Gui.Strings.Get(displayNameKey + "Message");
                DisplayName = MenuItemName.Replace("&","");
            }
            else
            {
                MenuItemName = Name;
                MenuSelectMessage = null;
                DisplayName = Name;
            }
        }

        public void SetIcon(string iconName)
        {
            // Only the path is stored here, as resolved by Module from the icon name.
            IconFile = Module.GetIconFilename(iconName);
        }

        public Project Project
        {
            get
            {
                return Module.Vegas.Project;
            }
        }

        public Vegas Vegas
        {
            get
            {
                return Module.Vegas;
            }
        }
    }
}
