#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

#endregion

namespace Draverix.Graide.Gui {

	/// <summary>
	/// Globalized access to 'string tables' using XAML resource dictionaries.
	/// </summary>
	public static class Strings {

		static Strings() {
			// Get the registry value
			var language = Registry.GetValue(registryKey, registryValue, null) as string;
			// A stored choice overrides the installed UI language; a missing or non-string value
			// keeps that default.
			if (language != null) Strings.language = language;
		}

		static object LoadLanguageResource(ResourcePath path, string language) {
			var uri = GetResourceUri(path.assembly, "/" + path.path + language + ".xaml");
			try {
				// Only IOException (e.g. no table for this language) is swallowed; any other load
				// failure propagates to the caller.
				return Application.LoadComponent(uri);
			} catch (IOException) {
			}
			return null;
		}

		static void InitDictionary() {
			// Rebuilt from scratch on each language change; paths whose tables fail in both
			// languages add nothing.
			resourceDictionary = null;
			bool first = true;
			foreach (ResourcePath path in resourcePaths) {
				LoadDictionary(path);
				if (!first) continue;
				// The first dictionary that loads becomes the root; every later one is merged into
				// it, and only the root is wrapped in BeginInit/EndInit.
				if (resourceDictionary == null) continue;
				first = false;
				resourceDictionary.BeginInit();
			}
			if (resourceDictionary != null) resourceDictionary.EndInit();
		}

		static void LoadDictionary(ResourcePath path) {
			var dict = LoadLanguageResource(path, language) as ResourceDictionary;
			if (dict == null) {
				// If the wanted language is already English, a second attempt would load the same
				// file, so give up.
				if (String.Equals(language, defaultLanguage, StringComparison.OrdinalIgnoreCase))
					return;
				// fallback to default language
				dict = LoadLanguageResource(path, defaultLanguage) as ResourceDictionary;
				if (dict == null)
					return;
			}
			// Enumerating Values forces every entry to be created now, so a bad entry fails here
			// rather than at first lookup.
			foreach (object o in dict.Values) {
			}
			if (resourceDictionary == null) {
				resourceDictionary = dict;
			} else {
				resourceDictionary.MergedDictionaries.Add(dict);
			}
		}

		static void OnLanguageChanged() {
			InitDictionary();
			stringSource.Update();
			StringExtension.UpdateClrBindings();
			// Persisted last, after the new tables are loaded and bindings are told to refresh.
			Registry.SetValue(registryKey, registryValue, language);
		}

		/// <summary>
		/// Adds all string resources in the specified assembly. Calling this method multiple times with
		/// the same resources has no effect.
		/// </summary>
		/// <param name="assembly">The assembly containing the string tables.</param>
		/// <param name="resourcePath">Optional; the resource path for the string tables.
		/// If omitted, the assembly name (with dots replaced by slashes) followed by "/StringTables/" is used.</param>
		public static void AddResourceAssembly(Assembly assembly, String resourcePath = null) {
			if (assembly == null) return;
			if (resourcePath == null) {
				// Example: assembly "Draverix.Graide.Gui" gives "Draverix/Graide/Gui/StringTables/".
				resourcePath = assembly.GetName().Name.Replace('.', '/') + "/StringTables/";
			} else {
				// An empty path stays empty, so tables are looked up at the assembly root.
				if (resourcePath.Length > 0 && !resourcePath.EndsWith("/", StringComparison.Ordinal))
					resourcePath += "/";
			}
			ResourcePath path = new ResourcePath(assembly, resourcePath);
			if (resourcePaths.Contains(path))
				return;
			resourcePaths.Add(path);
			// Loaded at once in the current language; if no root exists yet, this table becomes
			// the root without BeginInit.
			LoadDictionary(path);
		}

		/// <summary>
		/// Gets the string with the specified key from the currently active string table.
		/// </summary>
		public static String Get(String key) {
			// A missing table or key returns the key itself, so the UI shows the key instead of
			// blank text.
			if (resourceDictionary == null)
				return key;
			object o = resourceDictionary[key];
			if (o == null)
				return key;
			String val = o as String;
			if (val != null)
				return val;
			// Non-string resources are shown through ToString().
			return o.ToString();
		}

		/// <summary>
		/// Gets the object with the specified key from the currently active string table(s).
		/// </summary>
		public static object GetObject(String key) {
			if (resourceDictionary == null)
				return null;
			return resourceDictionary[key];
		}


		/// <summary>
		/// Gets the resource URI for the specified assembly and path.
		/// </summary>
		/// <param name="assembly">The assembly containing the resource.</param>
		/// <param name="path">Path of the resource. Example: "/" + typeof(App).Namespace.FullName + "/Layout/themes.xaml"</param>
		/// <returns>The resource URI.</returns>
		public static Uri GetResourceUri(Assembly assembly, String path) {
			AssemblyName name = assembly.GetName();
			byte[] token = name.GetPublicKeyToken();
			string tokenString = string.Empty;
			if (token != null && token.Length > 0) {
				tokenString = ";";
				foreach (byte element in token) {
					tokenString += element.ToString("x2");
				}
			}
			return new Uri("/" + name.Name + ";v" + name.Version + tokenString + ";component" + path, UriKind.Relative);
		}

		/// <summary>
		/// Gets the string source used for bindings in localized XAML markup files.
		/// The class implements INotifyPropertyChanged, and raises PropertyChanged for all properties
		/// whenever the string table is parsed again (e.g. due to a change in the UI language).
		/// </summary>
		public static StringSource BindingSource {
			get { return stringSource; }
		}

		/// <summary>
		/// Gets the platform culture identified by the language setting.
		/// </summary>
		public static CultureInfo CurrentCulture {
			get {
				try {
					// Languages that are not valid culture names fall back to the invariant
					// culture instead of throwing.
					return CultureInfo.CreateSpecificCulture(language);
				} catch (ArgumentException) {
					return CultureInfo.InvariantCulture;
				}
			}
		}

		/// <summary>
		/// Gets the default language.
		/// </summary>
		public static string DefaultLanguage {
			get { return defaultLanguage; }
		}

		/// <summary>
		/// Gets/Sets the current language identifier.
		/// </summary>
		/// <remarks>First import a string resource, then set the language.</remarks>
		public static String Language {
			get { return language; }
			set {
				// Ordinal compare: changing only the letter case still reloads tables and rewrites
				// the registry.
				if (value != language) {
					language = value;
					OnLanguageChanged();
				}
			}
		}

		struct ResourcePath {
			public Assembly assembly;
			public String path;

			public ResourcePath(Assembly assembly, String path) {
				this.assembly = assembly;
				this.path = path;
			}

			public override bool Equals(object obj) {
				if (!(obj is ResourcePath)) 
					return false;
				if (!assembly.Equals(((ResourcePath)obj).assembly))
					return false;
				// Paths differing only in case count as duplicates; GetHashCode uses the
				// case-sensitive string hash.
				return path.Equals(((ResourcePath)obj).path, StringComparison.InvariantCultureIgnoreCase);
			}

			public override int GetHashCode() {
				return assembly.GetHashCode() * 7 + path.GetHashCode() * 3;
			}
		}

		public class StringSource : INotifyPropertyChanged {
			public void Update() {
				if (PropertyChanged != null) {
					// "Item[]" tells WPF that every indexer binding has changed, so all keyed
					// strings re-read at once.
					PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
					PropertyChanged(this, new PropertyChangedEventArgs("Language"));
				}
			}

			public String Language {
				get { return Strings.Language; }
			}

			public object this[string key] {
				get { return Strings.GetObject(key); }
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		#region Static Fields
		static readonly StringSource stringSource = new StringSource();

		const String defaultLanguage = "en";
		static String language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
		const String registryKey = @"HKEY_CURRENT_USER\Software\DraveRix\Graide";
		const String registryValue = "Language";

		static List<ResourcePath> resourcePaths = new List<ResourcePath>();
		static ResourceDictionary resourceDictionary;
		#endregion
	}
}
