/*
 * Lets the user preview video through a Levels effect on the project's video bus set to a PC or TV
 * preset, or with no such effect active (Original). The constructor picks the effect ID by host
 * version and writes both preset XML files into the user's OFX preset folder if they don't exist.
 * It also builds a three-item preview drop-down and a render option, and wires project and render
 * events. Commands and menu items go through SetPreset, EnableEffect or both, which touch only bus
 * effects with this ID and a TV or PC preset, then call UpdateMenu to sync the radio check, button
 * text and render option. Unless the render option is checked, the effect is bypassed during a
 * render and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using SW = System.Windows;
using ScriptPortal.Vegas;

namespace Draverix.Extensions.PreviewLevels
	{
    class PreviewLevelsExtension : Extension
        {
        public	 PreviewLevelsExtension()
            {
            // Static, so the ID and preset directory are chosen once per process by the first
            // instance; version 17 and later use the newer vendor namespace.
            if	(PreviewLevelsExtension.effectId==null)
                {
                if	(Module.GetVegasVersion()>=17)
                    {
				    PreviewLevelsExtension.effectId="{Svfx:com.vegascreativesoftware:levels}";
				    PreviewLevelsExtension.presetDirectoryName="com.vegascreativesoftware_levels";
                    }
                else
                    {
				    PreviewLevelsExtension.effectId="{Svfx:com.sonycreativesoftware:levels}";
				    PreviewLevelsExtension.presetDirectoryName="com.sonycreativesoftware_levels";
                    }
                }
			Vegas.RenderStarted+=this.vegas_RenderStarted;
		    Vegas.RenderFinished+= this.vegas_RenderFinished;
		    Vegas.ProjectOpened+= this.vegas_ProjectOpened;
		    // Closing a project reuses the open handler, so the menu is refreshed in both cases.
		    Vegas.ProjectClosed+= this.vegas_ProjectOpened;
		    String path=Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		    if	(!String.IsNullOrEmpty(path))
			    {
				// Presets go under the Documents folder at OFX
				// Presets\<presetDirectoryName>\Filter; a failed directory creation is ignored,
				// and SavePreset then swallows its own write error.
				path+="\\OFX Presets\\"+presetDirectoryName+@"\Filter";
				try
					{
					Directory.CreateDirectory(path);
					}
				catch (Exception)
                    {
					}
				// PC maps input 16/255 (about 0.063) to 235/255 with gamma 1.0; TV also starts at
				// 16/255 but keeps the top at 1.0 and raises gamma to 1.07.
				this.SavePreset(path, pcPresetName, 16.0/255.0, 235.0/255.0, 1.0);
				this.SavePreset(path, tvPresetName, 16.0/255.0, 1.0, 1.07);
			    }
            this.previewMenu=new VegasPreviewDropDownMenu(Module.GetVegasVersion()>=15 ? 6 : 8, 100);
		    // Item order is fixed: UpdateMenu treats index 0 as Original, 1 as PC and 2 as TV.
		    this.previewMenu.MenuItems.Add(Draverix.Graide.Gui.Strings.Get("OriginalName"));
		    this.previewMenu.MenuItems.Add(Draverix.Graide.Gui.Strings.Get("PcName"));
		    this.previewMenu.MenuItems.Add(Draverix.Graide.Gui.Strings.Get("TvName"));
		    this.previewMenu.MenuItems[0].Click+=this.OriginalCommand_Invoked;
		    this.previewMenu.MenuItems[1].Click+=this.PcCommand_Invoked;
		    this.previewMenu.MenuItems[2].Click+=this.TvCommand_Invoked;
            this.previewMenu.TooltipText=Draverix.Graide.Gui.Strings.Get("PreviewLevelsTooltipText");
		    this.previewMenu.TooltipTitle=Draverix.Graide.Gui.Strings.Get("PreviewLevelsTooltipTitle");
		    this.previewMenu.Popup+=this.previewMenu_Popup;
            // Defaults to unchecked; when checked, the render handlers leave the effect as it is
            // while rendering.
            this.renderOption=new VegasRenderOption("RenderPreviewLevels", Draverix.Graide.Gui.Strings.Get("PreviewLevelsRenderOptionDisplayName"), false);
		    this.UpdateMenu();
		    }

	    public override IList<ScriptPortal.Vegas.CustomCommand> GetCommands()
		    {
            // Each subcommand goes to the same handler as the matching menu item; Toggle exists
            // only as a command.
            ParentCommand parentCommand=new ParentCommand();
            parentCommand.Original.Invoked+=this.OriginalCommand_Invoked;
            parentCommand.Pc.Invoked+=this.PcCommand_Invoked;
            parentCommand.Tv.Invoked+=this.TvCommand_Invoked;
            parentCommand.Toggle.Invoked+=this.ToggleCommand_Invoked;
		    return new ScriptPortal.Vegas.CustomCommand[]{parentCommand};
		    }

	    /// <summary>
	    /// Toolbar-only command group whose parent and four children are all kept off menus.
	    /// </summary>
	    private class ParentCommand: Command
		    {
		    public ParentCommand(): base(ScriptPortal.Vegas.CommandCategory.ToolBarOnly, typeof(ParentCommand), "PreviewLevelsExtension")
			    {
			    this.CanAddToMenu=false;
			    this.Original=new Command(this, "Original", "Original");
			    this.Original.CanAddToMenu=false;
			    this.Pc=new Command(this, "Pc", "Pc");
			    this.Pc.CanAddToMenu=false;
			    this.Tv=new Command(this, "Tv", "Tv");
			    this.Tv.CanAddToMenu=false;
			    this.Toggle=new Command(this, "Toggle", "Toggle");
			    this.Toggle.CanAddToMenu=false;
			    }
		    public Command Original
			    {get; private set;}
		    public Command Pc
			    {get; private set;}
		    public Command Tv
			    {get; private set;}
		    public Command Toggle
			    {get; private set;}
		    }

	    private string BuildPreset(string name, double inputStart, double inputEnd, double gamma)
		    {
		    string xml;
		    // Reads the embedded template on every call; String.Format fills placeholders 0 to 3
		    // with name, input start, input end and gamma, and the invariant culture makes the
		    // numbers use a period as decimal separator whatever the thread culture.
		    using (StreamReader reader=new StreamReader(SW.Application.GetResourceStream(Draverix.Graide.Gui.Strings.GetResourceUri(Assembly.GetExecutingAssembly(), "/Resources/Draverix/Extensions/PreviewLevels/PresetDefinition.xml")).Stream, Encoding.UTF8))
			    xml=reader.ReadToEnd();
		    return String.Format(System.Globalization.CultureInfo.InvariantCulture, xml,
			    name,inputStart,inputEnd,gamma);
		    }

	    private void SavePreset(string directoryName, string presetName, double inputStart, double inputEnd, double gamma)
		    {
		    try
			    {
			    string path=directoryName+"\\"+presetName+".xml";
			    // An existing file is never overwritten, so a user-edited preset survives; any I/O
			    // error is swallowed.
			    if	(!File.Exists(path))
				    File.WriteAllText(path, BuildPreset(presetName, inputStart, inputEnd, gamma), Encoding.UTF8);
			    }
		    catch (Exception)
			    {
			    }
		    }

	    private void UpdateMenu()
		    {
		    int index=0;
		    string currentPreset=this.GetCurrentPreset();
		    // Index stays 0 (Original) when no bus effect carries TV or PC or when every such
		    // effect is bypassed.
		    if	(currentPreset!=null && this.IsEffectEnabled())
			    if	(currentPreset==pcPresetName)
				    index=1;
			    else if	(currentPreset==tvPresetName)
				    index=2;
		    for	(int i=0; i<3; i++)
                {
			    this.previewMenu.MenuItems[i].RadioCheck=i==index;
                if  (i==index)
                    this.previewMenu.SetButtonText(this.previewMenu.MenuItems[i].Text);
                }
		    // The render option is usable only while PC or TV is selected.
		    this.renderOption.IsEnabled=index!=0;
		    }

	    private bool IsRelevantEffect(Effect effect)
		    {
		    if	(effect.PlugIn.UniqueID!=effectId)
			    return false;
		    string name=this.GetCurrentPreset(effect);
		    return name==tvPresetName || name==pcPresetName;
		    }

	    private string GetCurrentPreset(Effect effect)
            {
            // Only the name is read; the preset's underlying COM reference, held in a private
            // field, is released through reflection straight after.
            EffectPreset preset=(EffectPreset) effect.CurrentPreset;
			if	(preset==null)
 				return null;
		    string result=preset.Name;
		    System.Runtime.InteropServices.Marshal.ReleaseComObject(typeof(ScriptPortal.Vegas.EffectPreset).GetField("myCOM", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(preset));
		    return result;
		    }

	    private string GetCurrentPreset()
		    {
		    // Returns the first bus effect with this ID whose preset is TV or PC; effects with
		    // other presets are skipped, and null means none matched.
		    foreach	(Effect effect in Vegas.Project.VideoBus.Effects)
				if	(effect.PlugIn.UniqueID==effectId)
					{
					string name=this.GetCurrentPreset(effect);
					if	(name==tvPresetName || name==pcPresetName)
						return name;
					}
            return null;
		    }

	    private EffectPreset FindPreset(string name)
		    {
            PlugInNode fx=Vegas.VideoFX.GetChildByUniqueID(effectId);
            if  (fx !=null)
                {
				EffectPresets list=fx.Presets;
                try
                    {
			        foreach	(EffectPreset preset in list)
				        if	(preset.Name==name)
					        return preset;
                    }
                finally
                    {
                    // Runs on every exit, including the early return on a match, and releases the
                    // COM reference behind the preset list.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(typeof(ScriptPortal.Vegas.EffectPresets).GetField("myCOM", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list));
                    }
                }
            return null;
	        }

	    private void EnableEffect(bool enable)
		    {
		    bool foundEffect=false;
		    // Bypass is set on every relevant effect, not just the first.
		    foreach	(Effect effect in Project.VideoBus.Effects)
			    if	(this.IsRelevantEffect(effect))
				    {
				    effect.Bypass=!enable;
				    foundEffect=true;
				    }
		    // Enabling with no relevant effect adds a new one with the PC preset; disabling never
		    // adds an effect.
		    if	(enable && !foundEffect)
                {
                PlugInNode fx=Vegas.VideoFX.GetChildByUniqueID(effectId);
                if  (fx !=null)
                    Project.VideoBus.Effects.AddEffect(fx).Preset=pcPresetName;
                }
		    this.UpdateMenu();
		    }

	    private bool IsEffectEnabled()
		    {
		    foreach	(Effect effect in Project.VideoBus.Effects)
			    if	(this.IsRelevantEffect(effect))
                    if  (!effect.Bypass)
				        return true;
		    return false;
		    }

	    private void SetPreset(string presetName)
		    {
		    // Shows an error and stops when the plug-in has no preset of this name, for instance
		    // when the preset file could not be written.
		    if	(FindPreset(presetName)==null)
                {
                Vegas.ShowError(string.Format(Draverix.Graide.Gui.Strings.Get("PresetNotFound"), presetName));
			    return;
                }
		    bool foundEffect=false;
		    foreach	(Effect effect in Project.VideoBus.Effects)
			    if	(this.IsRelevantEffect(effect))
				    {
				    effect.Preset=presetName;
				    foundEffect=true;
				    }
		    // If no bus effect already has TV or PC, a new instance is appended with the requested
		    // preset; effects using other presets are left unchanged.
		    if	(!foundEffect)
                {
                PlugInNode fx=Vegas.VideoFX.GetChildByUniqueID(effectId);
                if  (fx !=null)
                    Vegas.Project.VideoBus.Effects.AddEffect(fx).Preset=presetName;
                }
		    this.UpdateMenu();
		    }

        /// Occurs when the corresponding command is executed.
        private void OriginalCommand_Invoked(object sender, EventArgs e)
            {
            // Called before every change the command and render handlers make to the bus effects.
            ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
            this.EnableEffect(false);
            }

        /// Occurs when the corresponding command is executed.
        private void PcCommand_Invoked(object sender, EventArgs e)
            {
            ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
		    // SetPreset makes sure an effect with the preset exists, and EnableEffect then clears
		    // its bypass, so a bypassed effect turns back on.
		    this.SetPreset(PreviewLevelsExtension.pcPresetName);
		    this.EnableEffect(true);
            }

        /// Occurs when the preview menu is about to be shown.
        private void previewMenu_Popup(object sender, EventArgs e)
		    {
		    this.UpdateMenu();
		    }

	    /// Occurs when the corresponding command is executed.
        private void ToggleCommand_Invoked(object sender, EventArgs e)
            {
            ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
		    // Flips between bypassed and active; with no relevant effect present, it adds one with
		    // the PC preset.
		    this.EnableEffect(!IsEffectEnabled());
            }

        /// Occurs when the corresponding command is executed.
        private void TvCommand_Invoked(object sender, EventArgs e)
            {
            ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
		    this.SetPreset(PreviewLevelsExtension.tvPresetName);
		    this.EnableEffect(true);
            }

	    private void vegas_ProjectOpened(object sender, EventArgs e)
            {
		    // Skips the refresh when the main window handle no longer names a valid window.
		    if	(!SafeNativeMethods.IsWindow(Vegas.MainWindow.Handle))
			    return;
            this.UpdateMenu();
            }

        private void vegas_RenderFinished(object sender, RenderStatusEventArgs args)
            {
		    // Restores the effect only when it was active at render start and the option is still
		    // unchecked.
		    if	(!this.renderOption.IsChecked && this.effectWasEnabled)
                {
                ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
                EnableEffect(true);
                }
		    }

        void vegas_RenderStarted(object sender, EventArgs e)
            {
		    // With the option unchecked the output is rendered without the preview effect: the
		    // active state is stored in effectWasEnabled and the effect is bypassed.
		    if	(!this.renderOption.IsChecked)
                {
                this.effectWasEnabled=this.IsEffectEnabled();
                if	(this.effectWasEnabled)
                    {
                    ScriptPortal.Vegas.Vegas.COM.SuppressUndoBlockCheck(true);
                    EnableEffect(false);
                    }
                }
            }

		/// <summary>
		/// Set only at a render start with the option unchecked, and read at render finish.
		/// </summary>
		private bool effectWasEnabled;
        private VegasPreviewDropDownMenu previewMenu;
		private VegasRenderOption renderOption;
		private static string effectId=null;
		private static string presetDirectoryName=null;
		/// <summary>
		/// These names serve both as preset file names and as the values IsRelevantEffect matches.
		/// </summary>
		private static readonly string tvPresetName="TV";
		private static readonly string pcPresetName="PC";

		private const string extensionNameKey="PreviewLevelsExtensionName";
		}
	}
