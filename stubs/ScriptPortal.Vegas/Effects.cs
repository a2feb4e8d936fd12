// Stand-in for the Vegas Pro video effects API (ScriptPortal.Vegas): the video bus keeps its
// effects and their presets by name; no plug-in is loaded or run.
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public class VideoBus
    {
        public Effects Effects { get; } = new Effects();
    }

    public class Effects : IEnumerable<Effect>
    {
        private readonly List<Effect> effects = new List<Effect>();

        public Effect AddEffect(PlugInNode plugIn)
        {
            var effect = new Effect(plugIn);
            effects.Add(effect);
            return effect;
        }

        public IEnumerator<Effect> GetEnumerator() => effects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Effect
    {
        private string preset;

        internal Effect(PlugInNode plugIn)
        {
            PlugIn = plugIn;
        }

        public PlugInNode PlugIn { get; private set; }
        public bool Bypass { get; set; }

        /// <summary>
        /// Applies the plug-in's preset of this name.
        /// </summary>
        public string Preset
        {
            get { return preset; }
            set { preset = value; }
        }

        public object CurrentPreset => PlugIn.Presets.FirstOrDefault(p => p.Name == preset);
    }

    /// <summary>
    /// A plug-in in the host's plug-in tree; its children are found by unique id. No plug-in is
    /// loaded here, so the tree has no children and a plug-in no presets.
    /// </summary>
    public class PlugInNode
    {
        public PlugInNode(string uniqueId)
        {
            UniqueID = uniqueId;
        }

        public string UniqueID { get; private set; }
        public EffectPresets Presets { get; } = new EffectPresets();

        public PlugInNode GetChildByUniqueID(string uniqueId) => null;
    }

    public class EffectPresets : IEnumerable<EffectPreset>
    {
        /// <summary>
        /// Stands where the host keeps the COM object behind the list.
        /// </summary>
        private object myCOM = new object();

        public IEnumerator<EffectPreset> GetEnumerator() => Enumerable.Empty<EffectPreset>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EffectPreset
    {
        /// <summary>
        /// Stands where the host keeps the COM object behind the preset.
        /// </summary>
        private object myCOM = new object();

        public EffectPreset(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
