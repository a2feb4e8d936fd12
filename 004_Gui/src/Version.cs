#pragma warning disable 1591
using System;
using System.Reflection;
using System.Runtime.CompilerServices;


[assembly: AssemblyCompany("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCopyright("Copyright \u00a9 2015 Jordan Sample")]
[assembly: AssemblyDefaultAlias("Draverix.Graide.ColorMatch.Gui.dll")]
[assembly: AssemblyDelaySign(false)]
[assembly: AssemblyDescription("Color Grading & Matching for After Effects")]
[assembly: AssemblyFileVersion("1.0.2.0")]
[assembly: AssemblyInformationalVersion("1.0.2.0")]
[assembly: AssemblyKeyFile("")]
[assembly: AssemblyProduct("Color Grading & Matching for After Effects")]
[assembly: AssemblyTitle("Draverix.Graide.ColorMatch.Gui")]
[assembly: AssemblyTrademark("")]
#if ProductionVersion
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.0.2.0")]
#endif

internal static class Version {
	public const Int32 Maj = 1;
	public const Int32 Min = 0;
	public const Int32 Build = 2;
	public const Int32 Rev = 0;
	public const string String = "1.0.2.0";
	public const string Copyright = "Copyright (c) 2015 Jordan Sample";
}
