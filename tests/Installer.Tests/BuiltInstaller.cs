using System;
using System.IO;
using System.Reflection;

namespace Installer.Tests
{
	// The built Installer.exe, in the Installer project's output folder of the same configuration.
	static class BuiltInstaller
	{
		public static readonly string BinDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
			"../../../../../src/Installer_Setup/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

		public static readonly Assembly Assembly = Assembly.LoadFrom(Path.Combine(BinDir, "Installer.exe"));
	}
}
