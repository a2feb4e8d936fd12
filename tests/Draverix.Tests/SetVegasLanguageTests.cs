/*
 * Runs SetVegasLanguage.exe under mono as a child process and asserts its exit code: 1 for bad
 * arguments, 2 for a missing version key, 0 on success. MONO_REGISTRY_PATH points each run at its
 * own temporary folder, which Dispose deletes. The success case then reads the values.xml file the
 * tool wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Draverix.Tests
{
    /// <summary>
    /// Starts SetVegasLanguage.exe as the Configuration dialog does, with Mono's registry in a temporary folder.
    /// </summary>
    public class SetVegasLanguageTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own registry folder, so runs never share
        /// keys.
        /// </summary>
        readonly string registry = Path.Combine(Path.GetTempPath(), "draverix-registry-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
        }

        int Run(params string[] args)
        {
            // UseShellExecute must be false for EnvironmentVariables to reach the child process.
            var info = new ProcessStartInfo("mono") { UseShellExecute = false };
            info.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetVegasLanguage.exe") + "\"";
            foreach (string arg in args)
                info.Arguments += " \"" + arg + "\"";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(info))
            {
                // ExitCode may only be read after the process has ended, hence WaitForExit first.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // Mono keeps HKEY_LOCAL_MACHINE under MONO_REGISTRY_PATH; a value is a <value> element of the key's values.xml.
        string LangKeyFolder(string version) =>
            Path.Combine(registry, "LocalMachine", "software", "sony creative software", "vegas pro", version, "lang");

        /// <summary>
        /// The rows cover a missing language, an extra argument, versions with ".." or a path
        /// separator, and a non-numeric language.
        /// </summary>
        [Theory]
        [InlineData("16.0")]
        [InlineData("16.0", "1031", "x")]
        [InlineData("..", "1031")]
        [InlineData("16.0\\..", "1031")]
        [InlineData("16.0/x", "1031")]
        [InlineData("16.0", "German")]
        public void BadArgumentsExitOne(params string[] args)
        {
            Assert.Equal(1, Run(args));
        }

        [Fact]
        public void MissingVersionKeyExitsTwo()
        {
            // No folder is created here, so the key for version 15.0 is absent.
            Assert.Equal(2, Run("15.0", "1031"));
        }

        [Fact]
        public void WritesLanguageAsDword()
        {
            // Creating the lang folder first makes the key exist; the tool then writes ULangID as
            // int 1031.
            Directory.CreateDirectory(LangKeyFolder("16.0"));
            Assert.Equal(0, Run("16.0", "1031"));
            string values = File.ReadAllText(Path.Combine(LangKeyFolder("16.0"), "values.xml"));
            Assert.Contains("name=\"ULangID\"", values);
            Assert.Contains("type=\"int\">1031<", values);
        }
    }
}
