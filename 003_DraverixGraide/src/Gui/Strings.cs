using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// Localised string resources.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The source for binding so this can be accessed as a static resource.
        /// </summary>
        public class StringSource : INotifyPropertyChanged
        {
            /// <summary>
            /// Indexes the current string source with the given key.
            /// </summary>
            public object this[string key]
            {
                get
                {
                    return Strings.GetObject(key);
                }
            }
            
            /// <summary>
            /// The current language.
            /// </summary>
            public string Language
            {
                get
                {
                    return Strings.Language;
                }
            }
            
            /// <summary>
            /// Notify dependents that the language has changed.
            /// </summary>
            public void Update()
            {
                // "Item[]" refreshes every indexer binding. The second event refreshes bindings to
                // the Language property.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            }
#pragma warning disable 0067
            public event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore
        }
        private struct ResourcePath
        {
            public Assembly assembly;
            public string path;
            
            public ResourcePath(Assembly assembly, string path)
            {
                this.assembly = assembly;
                this.path = path;
            }
            
            public override bool Equals(Object obj)
            {
                if (!(obj is ResourcePath))
                {
                    return false;
                }
                if (!this.assembly.Equals(((ResourcePath)obj).assembly))
                {
                    return false;
                }
                // Paths compare without case. GetHashCode uses the case-sensitive string hash, so
                // two paths differing only in case can hash differently and a dictionary lookup
                // may treat them as different.
                return this.path.Equals(((ResourcePath)obj).path, StringComparison.InvariantCultureIgnoreCase);
            }
            
            public override int GetHashCode()
            {
                return this.assembly.GetHashCode() * 7 + this.path.GetHashCode() * 3;
            }
        }
        
        /// <summary>
        /// The language source for binding.
        /// </summary>
        private static readonly StringSource stringSource = new StringSource();
        
        /// <summary>
        /// The default language.
        /// </summary>
        private const string defaultLanguage = "en";
        
        /// <summary>
        /// The current language.
        /// </summary>
        private static string language = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        
        /// <summary>
        /// Registry key.
        /// </summary>
        private const string registryKey = @"HKEY_CURRENT_USER\Software\DraveRix\Graide";
        
        /// <summary>
        /// Name of registry value for the language setting.
        /// </summary>
        private const string registryValue = "Language";
        
        /// <summary>
        /// The paths to look for language files.
        /// </summary>
        private static List<ResourcePath> resourcePaths = new List<ResourcePath>();
        
        /// <summary>
        /// The current dictionary.
        /// </summary>
        private static ResourceDictionary resourceDictionary = null;
        static Strings()
        {
            // A language saved in the registry takes priority over the installed UI culture.
            var languageSetting = Registry.GetValue(registryKey, registryValue, null) as string;
            if (languageSetting != null)
            {
                language = languageSetting;
            }
        }
        
        /// <summary>
        /// Load the language XAML file from the given path inside the given
        /// assembly.
        /// </summary>
        private static object LoadLanguageResource(ResourcePath path, string language)
        {
            var uri = GetResourceUri(path.assembly, string.Format("/{0}{1}.xaml", path.path, language));
            try
            {
                // Only IOException is read as a missing file. Other load errors are passed on to
                // the caller.
                return Application.LoadComponent(uri);
            }
            catch (System.IO.IOException)
            {
                // Ignore missing resource file
            }
            return null;
        }
        
        /// <summary>
        /// Load all language dictionaries.
        /// </summary>
        private static void InitDictionary()
        {
            resourceDictionary = null;
            bool first = true;
            foreach (var path in resourcePaths)
            {
                LoadDictionary(path);
                // BeginInit is called on the first dictionary only after all later paths have been
                // merged into it. EndInit below then completes it once.
                if (first && resourceDictionary != null)
                {
                    first = false;
                    resourceDictionary.BeginInit();
                }
            }
            if (resourceDictionary != null)
            {
                resourceDictionary.EndInit();
            }
        }
        
        /// <summary>
        /// Load a language dictionary from the given path.
        /// </summary>
        private static void LoadDictionary(ResourcePath path)
        {
            var langDict = LoadLanguageResource(path, language) as ResourceDictionary;

            // If the localization file doesn't exist, fall back to the default
            // language file, unless the current language already is the default.
            if (langDict == null)
            {
                // The comparison ignores case, so a setting like "EN" does not trigger a second,
                // duplicate load.
                if (string.Equals(language, defaultLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                langDict = LoadLanguageResource(path, defaultLanguage) as ResourceDictionary;
                if (langDict == null)
                {
                    return;
                }
            }

            // Force loading all custom XAML resource types
            foreach (object o in langDict.Values)
            {
            }

            // Mege it into the main language dictionary.
            if (resourceDictionary == null)
            {
                // The first dictionary found becomes the main one, and later ones are merged into
                // it. On duplicate keys the merged ones lose, because the main dictionary's own
                // entries are looked up first.
                resourceDictionary = langDict;
            }
            else
            {
                resourceDictionary.MergedDictionaries.Add(langDict);
            }
        }
        
        /// <summary>
        /// Handle language changes.
        /// </summary>
        private static void OnLanguageChanged()
        {
            InitDictionary();
            stringSource.Update();
            StringExtension.UpdateClrBindings();
            // Every change of language is saved to the registry, so the choice survives restarts.
            Registry.SetValue(registryKey, registryValue, language);
        }
        
        /// <summary>
        /// Add an assembly to be included in the resource dictionary.
        /// </summary>
        public static void AddResourceAssembly(Assembly assembly, string resourcePath = null)
        {
            if (assembly == null)
            {
                return;
            }
            if (resourcePath == null)
            {
                // The default path comes from the assembly name, e.g. "A.B" gives
                // "A/B/StringTables/".
                resourcePath = assembly.GetName().Name.Replace('.', '/') + "/StringTables/";
            }
            else if (resourcePath.Length > 0 && !resourcePath.EndsWith("/", StringComparison.Ordinal))
            {
                resourcePath += "/";
            }
            var path = new ResourcePath(assembly, resourcePath);
            // Paths already added are not loaded a second time.
            if (resourcePaths.Contains(path))
            {
                return;
            }
            resourcePaths.Add(path);
            LoadDictionary(path);
        }
        
        /// <summary>
        /// Gets a localized string from the resources, or returns the key if a resource is missing.
        /// </summary>
        public static string Get(string key)
        {
            if (resourceDictionary == null)
            {
                return key;
            }
            var value = resourceDictionary[key];
            if (value == null)
            {
                return key;
            }
            var stringValue = value as string;
            if (stringValue != null)
            {
                return stringValue;
            }
            return value.ToString();
        }
        
        /// <summary>
        /// Gets a localised string or object from the resources in an assembly.
        /// </summary>
        public static object GetObject(string key)
        {
            if (resourceDictionary == null)
            {
                return null;
            }
            return resourceDictionary[key];
        }
        
        /// <summary>
        /// Generate a WPF resource URI.
        /// </summary>
        public static Uri GetResourceUri(Assembly assembly, string path)
        {
            // The URI includes the version, and the public key token when the assembly has one
            // (an unsigned one gives an empty token), so the resource resolves against this exact
            // assembly even when several versions are loaded.
            var name = assembly.GetName();
            var publicKeyToken = name.GetPublicKeyToken();
            string pkt = string.Empty;
            if (publicKeyToken != null && publicKeyToken.Length > 0)
            {
                pkt = ";";
                foreach (var p in publicKeyToken)
                {
                    // Bytes are written as lowercase hex, e.g. 0x0A gives "0a".
                    pkt += p.ToString("x2");
                }
            }
            return new Uri(string.Format("/{0};v{1}{2};component{3}", name.Name, name.Version, pkt, path), UriKind.Relative);
        }
        
        /// <summary>
        /// The current language.
        /// </summary>
        public static StringSource BindingSource
        {
            get
            {
                return stringSource;
            }
        }
        
        /// <summary>
        /// The current culture.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get
            {
                try
                {
                    // An unknown language code gives the invariant culture instead of throwing.
                    return CultureInfo.CreateSpecificCulture(language);
                }
                catch (ArgumentException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }
        
        /// <summary>
        /// The default language.
        /// </summary>
        public static string DefaultLanguage
        {
            get
            {
                return defaultLanguage;
            }
        }
        
        /// <summary>
        /// Get or set the UI language. If no resources for that language are found
        /// the load fails silently and requests for string resources use the default
        /// language resources.
        /// </summary>
        public static string Language
        {
            get
            {
                return language;
            }
            set
            {
                // Setting the same value does nothing: no reload and no registry write.
                if (value != language)
                {
                    language = value;
                    OnLanguageChanged();
                }
            }
        }
    }
}
