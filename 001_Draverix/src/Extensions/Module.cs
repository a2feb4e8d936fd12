/*
 * Implements the host's custom command module: on initialization it loads string tables and
 * styles, then constructs each listed extension whose registry setting allows it. It keeps those
 * instances in a static list whose commands are offered after a configuration command. Enable
 * flags live under a per-user registry root as "True"/"False" strings, and ActivateExtension
 * updates them at run time. Static helpers build command names, read and write settings, parse the
 * host version, locate icons and restart the application with the current project.
 */
using Microsoft.Win32;
using ScriptPortal.Vegas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Draverix.Extensions
{
    public class Module : ICustomCommandModule
    {
        /// <summary>
        /// The trailing backslash lets a key name be appended directly, for example
        /// "…\Extensions\FixesExtension".
        /// </summary>
        const string registryKey = @"HKEY_CURRENT_USER\Software\DraveRix\Extensions\";

        /// <summary>
        /// The order here sets the order in which extensions are constructed and in which their
        /// commands follow the configuration command.
        /// </summary>
        private static readonly Type[] extensionTypes = new Type[]
        {
            typeof(Extensions.PreviewLevels.PreviewLevelsExtension),
            typeof(Extensions.RenderProgress.RenderProgressExtension),
            typeof(Extensions.SplitAndHeal.SplitAndHealExtension),
            typeof(Extensions.StreamEvents.StreamEventsExtension),
            typeof(Extensions.Fixes.FixesExtension),
        };

        /// <summary>
        /// Shared by every static member; ActivateExtension adds and removes entries after
        /// initialization.
        /// </summary>
        private static List<Extension> activeExtensions = new List<Extension>();

        public System.Collections.ICollection GetCustomCommands()
        {
            // The configuration command always comes first, so it is offered even when no
            // extension is active.
            List<CustomCommand> commands = new List<CustomCommand>();
            commands.Add(new ConfigurationCommand());
            foreach (Extension ext in activeExtensions)
            {
                var extCommands = ext.GetCommands();
                // An extension may return null, and that means it adds no commands.
                if (extCommands != null)
                    commands.AddRange(extCommands);
            }
            return commands;
        }

        public static string MakeCommandName(Type extensionType, string commandName)
        {
            // With a null type the name skips the middle part, so "Foo" gives "Draverix.Foo".
            string name = "Draverix.";
            if (extensionType != null)
                name += extensionType.Name + ".";

            name += commandName;
            return name;
        }

        public static string MakeCommandName(Type commandType)
        {
            // A nested "FooCommand" in SplitAndHealExtension gives
            // "Draverix.SplitAndHealExtension.Foo". A top-level type has no declaring type, so it
            // gives "Draverix.Foo".
            string name = commandType.Name;
            if (name.EndsWith("Command"))
                name = name.Substring(0, name.Length - "Command".Length);
            return MakeCommandName(commandType.DeclaringType, name);
        }

        internal static Vegas Vegas
        {
            get;
            private set;
        }

        internal static VegasIntegration Integration
        {
            get;
            private set;
        }

        public static ResourceDictionary Resources
        {
            get;
            private set;
        }

        public static object GetRegistryValue(string key, string valueName, object defaultValue)
        {
            object value = Registry.GetValue(registryKey + key, valueName, defaultValue);
            // Bools are stored as strings such as "True", so a bool default marks a value that
            // must be parsed back. Values of other types are returned as read.
            if (defaultValue is bool && value is string)
            {
                bool b = (bool)defaultValue;
                bool.TryParse((string)value, out b);
                return b;
            }
            else
                return value;
        }

        public void InitializeModule(Vegas vegas)
        {
            // Vegas and the resources are set before Integration is created and before any
            // extension is constructed.
            Vegas = vegas;

            // The string assembly is registered before Styles.xaml is loaded.
            Draverix.Graide.Gui.Strings.AddResourceAssembly(Assembly.GetExecutingAssembly(), "Draverix/Extensions/StringTables/");
            Resources = (ResourceDictionary)Application.LoadComponent(Draverix.Graide.Gui.Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Draverix/Extensions/Styles.xaml"));

            Integration = new VegasIntegration();

            foreach (var extensionType in extensionTypes)
            {
                if (IsExtensionEnabled(extensionType))
                {
                    // Each extension type needs a public parameterless constructor.
                    var ext = (Extension)extensionType.GetConstructor(Type.EmptyTypes).Invoke(null);
                    activeExtensions.Add(ext);
                }
            }
        }

        public static bool ActivateExtension(Type type, bool enable)
        {
            if (!IsExtensionAvailable(type))
                return false;

            // The new state is written to the registry before any other check, so it still applies
            // on the next start even if this call returns false.
            Registry.SetValue(registryKey + type.Name, "Enabled", enable.ToString());
            if (enable)
            {
                if (IsExtensionActive(type))
                    return true;

                var ext = (Extension)type.GetConstructor(Type.EmptyTypes).Invoke(null);

                var commands = ext.GetCommands();
                // An extension that contributes commands is not added at run time; the method
                // returns false, and the extension is created only by the next InitializeModule.
                if (commands != null && commands.Count > 0)
                    return false;

                activeExtensions.Add(ext);
                return true;
            }

            foreach (var ext in activeExtensions)
            {
                if (ext.GetType().Equals(type))
                {
                    // If Disable refuses, the extension stays active and false is returned. After
                    // a removal the method returns at once, so the loop never goes on over the
                    // changed list.
                    if (ext.Disable())
                    {
                        activeExtensions.Remove(ext);
                        return true;
                    }
                    else
                        return false;
                }
            }
            // Disabling an extension that was not active counts as success.
            return true;
        }

        public static bool IsExtensionActive(Type type)
        {
            foreach (var ext in activeExtensions)
            {
                if (ext.GetType().Equals(type))
                    return true;
            }
            return false;
        }

        public static bool IsExtensionAvailable(Type type)
        {
            // Only PreviewLevels depends on the version and needs 12 or later; every other type is
            // always available.
            return type != typeof(Extensions.PreviewLevels.PreviewLevelsExtension) || GetVegasVersion() >= 12;
        }

        public static bool IsExtensionEnabled(Type type)
        {
            if (!IsExtensionAvailable(type))
                return false;

            // A missing value gives the "True" default. A missing key gives null, which fails
            // TryParse and also ends as enabled.
            var value = Registry.GetValue(registryKey + type.Name, "Enabled", "True") as string;
            bool isEnabled;
            if (bool.TryParse(value, out isEnabled))
                return isEnabled;
            return true;
        }

        public static IEnumerable<Type> ExtensionTypes
        {
            get { return extensionTypes; }
        }

        public static bool RestartVegas()
        {
            string projectFilename = Vegas.Project.FilePath;
            // The quotes keep a path with spaces as a single command-line argument, and an unsaved
            // project passes an empty argument.
            if (!string.IsNullOrEmpty(projectFilename))
                projectFilename = '"' + projectFilename + '"';

            // When the project has changes and NewProject returns false, nothing is restarted.
            if (Vegas.Project.IsModified && !Vegas.NewProject(true, false))
                return false;

            // A new instance of the same executable is started with the project path before this
            // one exits.
            Process.Start(Process.GetCurrentProcess().MainModule.FileName, projectFilename).Close();
            Vegas.Exit();
            return true;
        }

        public static string GetIconFilename(string iconName)
        {
            // For example, "Configuration" gives "Draverix.Extensions.Configuration.png" beside
            // the executing assembly.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Draverix.Extensions." + iconName + ".png");
        }

        public static int GetVegasVersion()
        {
            int version = 0;
            string versionString = GetVegasVersionString();
            if (versionString == null)
                return version;
            // For example, "Vegas Pro 13.0" gives "13.0", then "13", then 13; an unrecognized name
            // gives 0.
            int.TryParse(versionString.Split('.')[0], out version);
            return version;
        }

        public static string GetVegasVersionString()
        {
            string name = Vegas.LongAppName;
            // The match ignores case, but the prefix is removed by its length, so any casing
            // works.
            if (name.ToLower().StartsWith("vegas pro "))
                return name.Substring("Vegas Pro ".Length);
            else
                return null;
        }

        /// <summary>
        /// Placed in the Tools category with the "Configuration" icon, it opens the modal
        /// configuration dialog when invoked.
        /// </summary>
        private class ConfigurationCommand : Command
        {
            public ConfigurationCommand()
                : base(CommandCategory.Tools, null, "Extensions.Configuration", "DraverixVegasExtensions")
            { SetIcon("Configuration"); }

            protected override void OnInvoked(EventArgs args)
            {
                base.OnInvoked(args);
                var dlg = new Draverix.Extensions.ConfigurationDialog();
                dlg.ShowDialog();
            }
        }

        public static void SetRegistryValue(string key, string valueName, object value)
        {
            // Writes under the same root that GetRegistryValue reads; bool callers should store
            // strings so that reading parses them back.
            Registry.SetValue(registryKey + key, valueName, value);
        }
    }
}
