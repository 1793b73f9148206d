/*
 * Turns command-line switches into install settings and hands them to InstallPath. If no install
 * partition is found, one is created and the search repeated; the exit code is 0 when the install
 * succeeds and 1 on failure or on an invalid switch, which also prints the usage text.
 */
using System;

namespace Installer
{
	static class Program
	{
		const string Usage = "Usage: Installer [/label:NAME] [/mode:SystemDiags|HPBiosUpdate|SupportEnvironment|NoHPTools] [/size:MB] [/usb] [/assign] [/esp] [/silent]";

		[STAThread]
		static int Main(string[] args)
		{
			string VolumeLabel = "HP_TOOLS";
			InstallMode InstallOption = InstallMode.InstallMode_SystemDiags;
			ulong PartitionSizeMB = 0;
			bool UsbInstall = false;
			bool AssignDriveLetter = false;
			bool EnableEspInstall = false;
			bool SilentMode = false;

			foreach (string arg in args)
			{
				// Splitting at the first colon only lets a value contain colons, so /label:A:B
				// gives the label A:B.
				string[] Option = arg.Split(new char[] { ':' }, 2);
				string Value = (Option.Length == 2) ? Option[1] : null;
				// Flag switches are valid only without a value, so /usb:x fails; the cases that
				// take a value overwrite this.
				bool Valid = (Value == null);

				switch (Option[0].ToLower())
				{
					case "/label":
						VolumeLabel = Value;
						Valid = !string.IsNullOrEmpty(Value);
						break;
					case "/mode":
						Valid = Enum.TryParse("InstallMode_" + Value, true, out InstallOption);
						break;
					case "/size":
						Valid = ulong.TryParse(Value, out PartitionSizeMB);
						break;
					case "/usb":
						UsbInstall = true;
						break;
					case "/assign":
						AssignDriveLetter = true;
						break;
					case "/esp":
						EnableEspInstall = true;
						break;
					case "/silent":
						SilentMode = true;
						break;
					default:
						Valid = false;
						break;
				}

				if (!Valid)
				{
					Console.WriteLine(Usage);
					return 1;
				}
			}

			// Megabytes become bytes here, so /size:500 gives 524288000; with no /size the size
			// stays 0.
			InstallPath Install = new InstallPath(VolumeLabel, AssignDriveLetter, UsbInstall, SilentMode, InstallOption, PartitionSizeMB * 0x100000, EnableEspInstall);
			if (!Install.FindInstallPartition())
			{
				Install.CreateInstallPartition();
				Install.FindInstallPartition();
			}

			return Install.ExecuteInstall() ? 0 : 1;
		}
	}
}
