using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The runs share the registry's HpToolsSize
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
	// The built Installer.exe, in the Installer project's output folder of the same configuration,
	// run as a user runs it in a folder that holds the simulated machine (machine.txt) of the stand-ins.
	static class BuiltInstaller
	{
		/// <summary>
		/// The parent of this test's own output folder names the configuration (e.g. Debug), and
		/// five levels up from that output folder is the repository root.
		/// </summary>
		public static readonly string BinDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
			"../../../../../src/Installer_Setup/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

		/// <summary>
		/// Loaded into the test process so the reflection tests can reach internal types; this
		/// fails if the installer has not been built in the same configuration.
		/// </summary>
		public static readonly Assembly Assembly = Assembly.LoadFrom(Path.Combine(BinDir, "Installer.exe"));

		public static readonly string[] SystemDiagsFiles = { "SystemDiags.efi", "SystemDiags.sig", "SystemDiags.s09", "SystemDiags.s12",
			"CryptRSA.efi", "CpuDiags.udm", "FirewireDiags.udm", "OpticalDiags.udm", "VideoDiags.udm", "USBDiags.udm",
			"firewirediags.msg.xml", "opticaldiags.msg.xml", "usbdiags.msg.xml", "SystemDiags32.efi", "SystemDiags32.sig",
			"SystemDiags32.s09", "SystemDiags32.s12", "CryptRSA32.efi", "CpuDiags32.udm", "FirewireDiags32.udm",
			"OpticalDiags32.udm", "VideoDiags32.udm", "USBDiags32.udm" };

		public static readonly string[] BiosUpdateFiles = { "HpBiosUpdate.efi", "HpBiosUpdate.sig", "HpBiosUpdate.s09", "HpBiosUpdate.s12",
			"CryptRSA.efi", "HpBiosUpdate32.efi", "HpBiosUpdate32.sig", "HpBiosUpdate32.s09", "HpBiosUpdate32.s12", "CryptRSA32.efi" };

		// A new folder with the machine (lines of fields separated by '|') and the files to copy
		public static string NewMachine(string machine)
		{
			string folder = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			// The tests write '|' for readability, but machine.txt holds tabs, so no value may
			// contain '|' or a tab.
			File.WriteAllText(Path.Combine(folder, "machine.txt"), machine.Replace('|', '\t'));
			foreach (string file in SystemDiagsFiles.Concat(BiosUpdateFiles))
				File.WriteAllText(Path.Combine(folder, @"c:\windows\MellaDor\" + file), file);
			return folder;
		}

		public static int Run(string folder, params string[] args)
		{
			// The arguments are joined unquoted, so none may contain a space.
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "Installer.exe") + "\" " + string.Join(" ", args))
			{
				WorkingDirectory = folder,
				UseShellExecute = false
			};
			start.EnvironmentVariables["PATH"] = BinDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			using (var process = Process.Start(start))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		// The lines of a class in the folder's machine.txt, as properties
		public static List<Dictionary<string, string>> Lines(string folder, string cls)
		{
			// Each field splits at its first '=', so a value may contain '='. A field without '='
			// or a repeated key throws. The list keeps file order, which callers index into.
			return File.ReadAllLines(Path.Combine(folder, "machine.txt"))
				.Select(line => line.Split('\t'))
				.Where(fields => fields[0] == cls)
				.Select(fields => fields.Skip(1).Select(field => field.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]))
				.ToList();
		}

		public static string Log(string folder)
		{
			return File.ReadAllText(Path.Combine(folder, @"c:\windows\MellaDor\Installer.log"));
		}

		// The files of a set, as copied under a folder of the volume (its Windows name)
		public static bool Copied(string folder, string path, string[] files)
		{
			// The path is prefixed without a separator, so it must end in one. An empty set gives
			// true.
			return files.All(file => File.Exists(Path.Combine(folder, path + file)) && File.ReadAllText(Path.Combine(folder, path + file)) == file);
		}
	}
}
