/*
 * Each test writes a simulated machine with NewMachine, runs the built installer on it with some
 * options, then checks the exit code, the log, the registry and the files and machine.txt lines
 * the run left. The constants build that machine text: a BIOS setting line, a 60 GiB disk with two
 * partitions and a C: volume, and an HP_TOOLS FAT32 volume whose drive letter and drive type vary
 * per test. The last test runs nothing: it calls InstallPath.Find_XP by reflection inside this
 * process, so it must first make the machine folder the current directory.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using static Installer.Tests.BuiltInstaller;

namespace Installer.Tests
{
	// Installs onto an HP_TOOLS volume that exists, through the stand-ins of WMI and kernel32
	public class InstallTests
	{
		/// <summary>
		/// Ends with a newline so the disk lines can follow directly; the size test passes its own
		/// BIOS lines instead of this one.
		/// </summary>
		public const string Bios = "HP_BIOSSetting|Name=System Configuration ID|Value=A0013F21\n";
		/// <summary>
		/// A 60 GiB disk with two partitions back to back: 1048576 + 32212254720 = 32213303296 is
		/// where the second starts. The second ends at 34360786944, which leaves 30063722496 bytes
		/// free at the end of the disk.
		/// </summary>
		public const string Disk0 = "Win32_DiskDrive|Index=0|InterfaceType=SCSI|Partitions=2|Size=64424509440\n" +
			"Win32_DiskPartition|DiskIndex=0|Index=0|Type=Installable File System|StartingOffset=1048576|Size=32212254720\n" +
			"Win32_DiskPartition|DiskIndex=0|Index=1|Type=Installable File System|StartingOffset=32213303296|Size=2147483648\n" +
			@"Win32_Volume|DeviceID=\\?\Volume{c0000000-0000-0000-0000-000000000000}\|Label=Windows|DriveLetter=C:|DriveType=3|FileSystem=NTFS" + "\n";
		/// <summary>
		/// Device ID of the HP_TOOLS volume that HpTools builds; Find_XP must store exactly this
		/// value.
		/// </summary>
		public const string HpToolsGuid = @"\\?\Volume{e0000000-0000-0000-0000-000000000000}\";

		/// <summary>
		/// An empty driveLetter gives a volume with no letter. driveType follows Win32_Volume: 3 is
		/// a local fixed disk and 2 a removable one.
		/// </summary>
		public static string HpTools(string driveLetter, int driveType = 3)
		{
			return "Win32_Volume|DeviceID=" + HpToolsGuid + "|Label=HP_TOOLS|DriveLetter=" + driveLetter + "|DriveType=" + driveType + "|FileSystem=FAT32\n";
		}

		/// <summary>
		/// The BIOS line alone decides the size. It is logged in bytes and stored in the registry
		/// in MB, so 2048 MB is logged as 2147483648 and 100 MB as 104857600.
		/// </summary>
		[Theory]
		[InlineData("HP_BIOSSetting|Name=System Configuration ID|Value=A0013F23", 10240)]
		[InlineData("HP_BIOSSetting|Name=PCID|Value=A1000100", 100)]
		[InlineData("HP_BIOSSetting|Name=System Configuration ID|Value=B0013F22", 2048)]
		[InlineData("HP_BIOSSetting|Name=System Configuration ID|Value=A0013F24", 2048)]
		public void PartitionSizeComesFromTheBios(string bios, int sizeMB)
		{
			// InlineData lines carry no newline, so one is added before the disk lines.
			string folder = NewMachine(bios + "\n" + Disk0 + HpTools("E:"));
			Assert.Equal(0, Run(folder, "/silent", "/mode:NoHPTools"));
			Assert.Contains("Using HP_TOOLS Size " + sizeMB * 0x100000L, Log(folder));
			// The value must be stored as a DWORD, so that its boxed int equals sizeMB.
			using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Policies\MellaDor\hpDrvMntSvc"))
				Assert.Equal(sizeMB, key.GetValue("HpToolsSize"));
		}

		/// <summary>
		/// Each mode selects which file sets reach E:, and only a BIOS update creates
		/// BIOS\Previous. NoHPTools still exits with 0, but it leaves no MellaDor folder at all.
		/// </summary>
		[Theory]
		[InlineData("SystemDiags", true, false)]
		[InlineData("HPBiosUpdate", false, true)]
		[InlineData("SupportEnvironment", true, true)]
		[InlineData("NoHPTools", false, false)]
		public void InstallsOntoAVolumeWithADriveLetterByMode(string mode, bool systemDiags, bool biosUpdate)
		{
			string folder = NewMachine(Bios + Disk0 + HpTools("E:"));
			Assert.Equal(0, Run(folder, "/silent", "/mode:" + mode));
			// The expected paths keep their doubled backslash and are matched verbatim against
			// what the run wrote under the folder.
			Assert.Equal(systemDiags, Copied(folder, @"E:\\MellaDor\SystemDiags\", SystemDiagsFiles));
			Assert.Equal(biosUpdate, Copied(folder, @"E:\\MellaDor\BIOSUpdate\", BiosUpdateFiles));
			Assert.Equal(biosUpdate, Directory.Exists(Path.Combine(folder, @"E:\\MellaDor\BIOS\Previous")));
			Assert.Equal(mode != "NoHPTools", Directory.Exists(Path.Combine(folder, @"E:\\MellaDor")));
		}

		/// <summary>
		/// With no drive letter, the volume is mounted at \HP_TOOLS_tempmount\ and filled. The
		/// mount folder is then removed, and the volume's MountPoint is left empty or absent.
		/// </summary>
		[Fact]
		public void MountsAVolumeWithoutDriveLetterAtATemporaryFolderAndUnmountsIt()
		{
			string folder = NewMachine(Bios + Disk0 + HpTools(""));
			Assert.Equal(0, Run(folder, "/silent"));
			Assert.True(Copied(folder, @"\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", SystemDiagsFiles));
			Assert.False(Directory.Exists(Path.Combine(folder, @"\HP_TOOLS_tempmount\")));
			Assert.DoesNotContain(Lines(folder, "Win32_Volume")[1], property => property.Key == "MountPoint" && property.Value != "");
		}

		/// <summary>
		/// C: and D: are both in use, so E: is expected, and /assign leaves that letter on the
		/// volume after the run.
		/// </summary>
		[Fact]
		public void AssignGivesTheFirstFreeDriveLetterAndKeepsIt()
		{
			string folder = NewMachine(Bios + Disk0 + HpTools("") +
				@"Win32_Volume|DeviceID=\\?\Volume{d0000000-0000-0000-0000-000000000000}\|Label=DVD|DriveLetter=D:|DriveType=5|FileSystem=CDFS" + "\n");
			Assert.Equal(0, Run(folder, "/silent", "/assign"));
			Assert.True(Copied(folder, @"E:\\MellaDor\SystemDiags\", SystemDiagsFiles));
			Assert.Equal("E:", Lines(folder, "Win32_Volume")[1]["DriveLetter"]);
		}

		/// <summary>
		/// The removable FAT32 volume on the USB disk is relabelled HP_TOOLS and filled, whether
		/// disk 0 is MBR or GPT. The fixed HP_TOOLS volume at E: is left alone.
		/// </summary>
		[Theory]
		[InlineData(Disk0, "/usb")]
		[InlineData(PartitionTests.GptDisk0, "/esp")]
		public void UsbLabelsTheRemovableFatVolumeOfAUsbDiskAndFillsIt(string disk, string option)
		{
			string folder = NewMachine(Bios + disk + HpTools("E:") +
				"Win32_DiskDrive|Index=1|InterfaceType=USB|Partitions=1|Size=8053063680\n" +
				"Win32_DiskPartition|DiskIndex=1|Index=0|Type=Installable File System|StartingOffset=1048576|Size=8052015104\n" +
				@"Win32_Volume|DeviceID=\\?\Volume{f0000000-0000-0000-0000-000000000000}\|Label=STICK|DriveLetter=F:|DriveType=2|FileSystem=FAT32" + "\n");
			Assert.Equal(0, Run(folder, "/silent", "/usb", option));
			Assert.Equal("HP_TOOLS", Lines(folder, "Win32_Volume")[2]["Label"]);
			Assert.True(Copied(folder, @"F:\\MellaDor\SystemDiags\", SystemDiagsFiles));
			Assert.False(Directory.Exists(Path.Combine(folder, @"E:\\MellaDor")));
		}

		/// <summary>
		/// With only the SCSI disk, /usb fails; it does not fall back to the fixed HP_TOOLS volume.
		/// </summary>
		[Fact]
		public void UsbFailsWithoutAUsbDisk()
		{
			string folder = NewMachine(Bios + Disk0 + HpTools("E:"));
			Assert.Equal(1, Run(folder, "/silent", "/usb"));
			Assert.False(Directory.Exists(Path.Combine(folder, @"E:\\MellaDor")));
		}

		[Fact]
		public void AMissingFileToCopyFails()
		{
			string folder = NewMachine(Bios + Disk0 + HpTools("E:"));
			// Removing one file of the set is enough to make the run fail.
			File.Delete(Path.Combine(folder, @"c:\windows\MellaDor\VideoDiags32.udm"));
			Assert.Equal(1, Run(folder, "/silent"));
			// The log is still written on this failure.
			Assert.Contains("Files to copy not found", Log(folder));
		}

		[Fact]
		public void AnUnknownOptionFails()
		{
			string folder = NewMachine(Bios + Disk0 + HpTools("E:"));
			// An unknown option exits with 1 before any log file is created.
			Assert.Equal(1, Run(folder, "/silent", "/drive:E"));
			Assert.False(File.Exists(Path.Combine(folder, @"c:\windows\MellaDor\Installer.log")));
		}

		/// <summary>
		/// Two volumes share the label: a removable one at F: and the fixed one under test. The
		/// fixed one must be chosen whether or not it has a letter, and the label is passed in
		/// lower case.
		/// </summary>
		[Fact]
		public void FindXpTakesTheFixedVolumeOfTheLabelWithOrWithoutDriveLetter()
		{
			Type installPathType = BuiltInstaller.Assembly.GetType("Installer.InstallPath");
			object mode = Enum.Parse(BuiltInstaller.Assembly.GetType("Installer.InstallMode"), "InstallMode_SystemDiags");
			foreach (var (driveLetter, path) in new[] { ("E:", @"E:\"), ("", @"\hp_tools_tempmount\") })
			{
				// Replace gives the removable volume a different device ID, so the two volumes can
				// be told apart.
				string folder = NewMachine(Disk0 + HpTools("F:", 2).Replace("{e", "{f") + HpTools(driveLetter));
				// Inside this process machine.txt is read from the current directory, which Run
				// would otherwise set as WorkingDirectory.
				Directory.SetCurrentDirectory(folder);
				// 0x6400000 is 104857600 bytes, which is 100 MiB.
				object installPath = Activator.CreateInstance(installPathType, "hp_tools", false, false, true, mode, 0x6400000UL, false);
				Assert.True((bool)installPathType.GetMethod("Find_XP", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installPath, null));
				Assert.Equal(path, installPathType.GetField("HPTOOLSVOLPATH").GetValue(installPath));
				Assert.Equal(HpToolsGuid, installPathType.GetField("m_InstallPathVolGuid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(installPath));
				// m_DriveLetterAssigned is true only when the volume already had a letter.
				Assert.Equal(driveLetter != "", installPathType.GetField("m_DriveLetterAssigned", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(installPath));
			}
		}
	}
}
