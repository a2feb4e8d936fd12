/*
 * Sets the language ID under the given version's Lang key in HKLM from two arguments, version then
 * integer ID; exit code 1 means bad arguments, and 2 means a missing key or any registry failure.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Draverix.VegasExtensions.LanguageSwitcher {

	static class SetLanguage {
		[STAThread]
		static void Main(string[] args) {
			if(args.Length != 2) { Environment.ExitCode = 1; return; }

			// version – reject obvious path-traversal or separators
			string version = args[0];
			if(version.Contains("..") || version.Contains('\\') || version.Contains('/')) { Environment.ExitCode = 1; return; }

			int langId;
			if(!int.TryParse(args[1], out langId)) { Environment.ExitCode = 1; return; }

			try {
				RegistryKey key = Registry.LocalMachine.OpenSubKey(
					@"SOFTWARE\Sony Creative Software\Vegas Pro\" + version + @"\Lang",
					RegistryKeyPermissionCheck.ReadWriteSubTree);
				if(key == null) { Environment.ExitCode = 2; return; }
				// An int value is stored as a DWORD.
				key.SetValue("ULangID", langId);
				key.Close();
			} catch {
				Environment.ExitCode = 2;
			}
		}
	}
}
