/*
 * Each test builds a machine with no HP_TOOLS volume, or asks for the EFI System Partition, then
 * runs the installer. It then reads the partition, disk and volume lines the run rewrote. Expected
 * offsets and sizes are derived from GB2 and from the input lines. InstallTests also uses
 * GptDisk0.
 */
using System.Linq;
using Xunit;
using static Installer.Tests.BuiltInstaller;
using static Installer.Tests.InstallTests;

namespace Installer.Tests
{
	// Creates the HP_TOOLS partition, or uses the EFI System Partition, through the diskpart and mountvol stand-ins
	public class PartitionTests
	{
		/// <summary>
		/// Size of the partition the installer is expected to create: 2 GiB.
		/// </summary>
		const long GB2 = 2147483648;
		/// <summary>
		/// This disk has no free space. The basic data partition starts at 122683392, 16 MiB after
		/// the 100 MiB system partition, and ends at 64424509440, which is the disk's size.
		/// </summary>
		public const string GptDisk0 = "Win32_DiskDrive|Index=0|InterfaceType=SCSI|Partitions=2|Size=64424509440\n" +
			"Win32_DiskPartition|DiskIndex=0|Index=0|Type=GPT: System|StartingOffset=1048576|Size=104857600\n" +
			"Win32_DiskPartition|DiskIndex=0|Index=1|Type=GPT: Basic Data|StartingOffset=122683392|Size=64301826048\n" +
			@"Win32_Volume|DeviceID=\\?\Volume{c0000000-0000-0000-0000-000000000000}\|Label=Windows|DriveLetter=C:|DriveType=3|FileSystem=NTFS" + "\n";

		/// <summary>
		/// Disk0 has room after its two partitions. The new partition is index 2 at 34360786944,
		/// where partition 1 ends, and the disk's partition count rises to 3.
		/// </summary>
		[Fact]
		public void CreatesThePartitionInFreeSpace()
		{
			string folder = NewMachine(Bios + Disk0);
			Assert.Equal(0, Run(folder, "/silent"));
			var partition = Lines(folder, "Win32_DiskPartition")[2];
			Assert.Equal(("0", "2", "Installable File System", "34360786944", GB2.ToString()),
				(partition["DiskIndex"], partition["Index"], partition["Type"], partition["StartingOffset"], partition["Size"]));
			Assert.Equal("3", Lines(folder, "Win32_DiskDrive")[0]["Partitions"]);
			Assert.Contains(Lines(folder, "Win32_Volume"), volume => volume["Label"] == "HP_TOOLS" && volume["FileSystem"] == "FAT32" && volume["DriveType"] == "3");
			Assert.True(Copied(folder, @"\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", SystemDiagsFiles));
		}

		/// <summary>
		/// The main partition fills the disk, so it is shrunk by 2 GiB plus 8 MiB. A new partition
		/// of the same type starts where it now ends, which leaves 8 MiB free. In the MBR case,
		/// 64423460864 shrinks to 62267588608 and the new partition starts at 62268637184.
		/// </summary>
		[Theory]
		[InlineData("Win32_DiskDrive|Index=0|InterfaceType=SCSI|Partitions=1|Size=64424509440\n" +
			"Win32_DiskPartition|DiskIndex=0|Index=0|Type=Installable File System|StartingOffset=1048576|Size=64423460864\n", 0, "Installable File System")]
		[InlineData(GptDisk0, 1, "GPT: Basic Data")]
		public void ShrinksTheMainPartitionWhenThereIsNoRoom(string disk, int main, string type)
		{
			string folder = NewMachine(Bios + disk);
			long size = long.Parse(Lines(folder, "Win32_DiskPartition")[main]["Size"]) - GB2 - 8 * 1048576;
			Assert.Equal(0, Run(folder, "/silent"));
			var partitions = Lines(folder, "Win32_DiskPartition");
			Assert.Equal(size.ToString(), partitions[main]["Size"]);
			Assert.Equal((type, (long.Parse(partitions[main]["StartingOffset"]) + size).ToString(), GB2.ToString()),
				(partitions[main + 1]["Type"], partitions[main + 1]["StartingOffset"], partitions[main + 1]["Size"]));
			Assert.True(Copied(folder, @"\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", SystemDiagsFiles));
		}

		/// <summary>
		/// Four primary partitions already exist, so the run fails without adding a partition or a
		/// volume.
		/// </summary>
		[Fact]
		public void AnMbrDiskWithFourPartitionsFails()
		{
			string disk = "Win32_DiskDrive|Index=0|InterfaceType=SCSI|Partitions=4|Size=64424509440\n" + string.Concat(Enumerable.Range(0, 4).Select(index =>
				"Win32_DiskPartition|DiskIndex=0|Index=" + index + "|Type=Installable File System|StartingOffset=" + (1048576 + index * 4294967296L) + "|Size=1073741824\n"));
			string folder = NewMachine(Bios + disk);
			Assert.Equal(1, Run(folder, "/silent"));
			Assert.Equal(4, Lines(folder, "Win32_DiskPartition").Count);
			Assert.Empty(Lines(folder, "Win32_Volume"));
		}

		/// <summary>
		/// On the empty USB disk the partition is placed at 1 MiB with a size of 2 GiB, and disk 0
		/// keeps its two partitions.
		/// </summary>
		[Fact]
		public void UsbCreatesThePartitionOnAnEmptyUsbDisk()
		{
			string folder = NewMachine(Bios + Disk0 + "Win32_DiskDrive|Index=1|InterfaceType=USB|Partitions=0|Size=8053063680\n");
			Assert.Equal(0, Run(folder, "/silent", "/usb"));
			var partition = Lines(folder, "Win32_DiskPartition").Single(line => line["DiskIndex"] == "1");
			Assert.Equal(("1048576", GB2.ToString()), (partition["StartingOffset"], partition["Size"]));
			Assert.Equal(2, Lines(folder, "Win32_DiskPartition").Count(line => line["DiskIndex"] == "0"));
			Assert.Contains(Lines(folder, "Win32_Volume"), volume => volume["Label"] == "HP_TOOLS" && volume["DriveType"] == "2");
			Assert.True(Copied(folder, @"\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", SystemDiagsFiles));
		}

		/// <summary>
		/// The system partition is mounted at D:, the first free letter after C:, and the files go
		/// under EFI\IXVEVO. The letter is cleared afterwards, and no partition is created.
		/// </summary>
		[Fact]
		public void EspInstallMountsTheEfiSystemPartitionAtTheFirstFreeLetter()
		{
			string folder = NewMachine(Bios + GptDisk0);
			Assert.Equal(0, Run(folder, "/silent", "/esp"));
			Assert.True(Copied(folder, @"D:\\EFI\IXVEVO\SystemDiags\", SystemDiagsFiles));
			Assert.Equal("", Lines(folder, "Win32_DiskPartition")[0]["DriveLetter"]);
			Assert.Equal(2, Lines(folder, "Win32_DiskPartition").Count);
		}
	}
}
