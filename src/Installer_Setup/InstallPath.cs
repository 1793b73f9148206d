/*
 * Finds or creates a FAT32 tools partition on the system disk or a USB drive and copies diagnostic
 * and BIOS-update files onto it. The constructor opens a log in a working folder under the Windows
 * directory and fixes the partition size, either from the caller or from a BIOS setting read over
 * WMI. FindInstallPartition records the shared target state that ExecuteInstall later reads: the
 * target path, the volume name, the drive-letter flag and, on GPT disks, the EFI system partition
 * index. CreateInstallPartition drives diskpart to find or shrink space and reads the GPT flag
 * that the search sets. ExecuteInstall mounts the target if needed, runs InstallFiles and
 * unmounts. Prompts appear as message boxes unless silent mode is on, in which case every prompt
 * answers Yes.
 */
using System;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Xml;
using System.Diagnostics;
using Microsoft.Win32;

namespace Installer
{
	partial class InstallPath
	{
		/// <summary>
		/// Volume-management entry points used by the pre-Vista volume search, USB relabeling and
		/// mounting by volume name. Declarations with no CharSet marshal strings as ANSI, so the
		/// runtime binds to the A-suffixed functions; GetVolumePathNamesForVolumeNameW is bound by
		/// its wide name and marshals LPWStr.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool SetVolumeMountPoint(string lpszVolumeMountPoint, string lpszVolumeName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern UInt32 GetLastError();

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr FindFirstVolume([Out] StringBuilder lpszVolumeName, UInt32 BufferLength);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool FindNextVolume(IntPtr FindVolumeHandle, [Out] StringBuilder lpszVolumeName, UInt32 BufferLength);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool FindVolumeClose(IntPtr FindVolumeHandle);

		/// <summary>
		/// Returns nonzero on success. Callers pass null pointers for the serial number, component
		/// length and flags, and read only the label and file-system name buffers.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern int GetVolumeInformation([MarshalAs(UnmanagedType.LPStr)] string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, IntPtr lpVolumeSerialNumber, IntPtr lpMaximumComponentLength, IntPtr lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool GetVolumePathNamesForVolumeNameW([MarshalAs(UnmanagedType.LPWStr)] string lpszVolumeName, [MarshalAs(UnmanagedType.LPWStr)] string lpszVolumePathNames, UInt32 BufferLength, ref UInt32 ReturnedLength);

		/// <summary>
		/// Called with the volume names from FindFirstVolume/FindNextVolume; the result is compared
		/// against Removable or Fixed.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = false)]
		internal static extern DriveType GetDriveType([MarshalAs(UnmanagedType.LPStr)] string lpRootPathName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool SetVolumeLabel(string lpRootPathName, string lpVolumeName);

		/// <summary>
		/// Returns a bitmask of the drive letters in use, with bit 0 for A; zero signals failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern int GetLogicalDrives();

		/// <summary>
		/// Compared against FindFirstVolume's handle, and also reused as the "no USB disk found"
		/// value in CreateUsbInstallPartition.
		/// </summary>
		public const int INVALID_HANDLE_VALUE = -1;
		/// <summary>
		/// Install target once a partition is found. It holds either a drive root such as "E:\", or
		/// "\&lt;label&gt;_tempmount\", which ExecuteInstall appends to the system drive when it
		/// mounts into a folder. It can also hold the ESP marker, which ExecuteInstall does not
		/// read because it mounts the EFI system partition at a free letter.
		/// </summary>
		public string HPTOOLSVOLPATH = "";

		private string m_VolumeLabel;
		private bool m_AssignDriveLetter;
		private bool m_UsbInstall;
		/// <summary>
		/// Volume name string passed to SetVolumeMountPoint. Both searches set it when a label
		/// matches; it stays null on the EFI system partition path, and MountInstallVolume refuses
		/// to mount without it.
		/// </summary>
		private string m_InstallPathVolGuid;
		/// <summary>
		/// True when the found volume already has a path or drive letter, so ExecuteInstall writes
		/// straight to HPTOOLSVOLPATH without mounting.
		/// </summary>
		private bool m_DriveLetterAssigned;
		private bool m_SilentMode;
		/// <summary>
		/// Set by Find_Vista. On MBR disks CreateInstallPartition enforces the four-partition
		/// limit, and FindMainNtfsPartition looks for a different partition type.
		/// </summary>
		private bool m_GptDiskDetected;
		private bool m_EnableEspInstall;
		/// <summary>
		/// UInt32.MaxValue means no EFI system partition was found; DetectGPTPartitions writes this
		/// field directly through its out parameter.
		/// </summary>
		private UInt32 m_EspPartitionIndex;
		private InstallMode m_InstallMode;
		/// <summary>
		/// Size of the partition to create, in bytes; the diskpart scripts convert it to MB by
		/// dividing by 0x100000.
		/// </summary>
		private ulong m_PartitionSize;
		/// <summary>
		/// Null when the log file could not be created, which turns LogFileMessage into a no-op.
		/// </summary>
		private StreamWriter m_LogFileHandle;

		/// <summary>
		/// Stores the options and opens the log before resolving the partition size, because
		/// GetHPTOOLSPartitionSize writes to the log through m_LogFileHandle.
		/// </summary>
		public InstallPath(string VolumeLabel, bool AssignDriveLetter, bool UsbInstall, bool SilentMode, InstallMode InstallOption, ulong PartitionSize, bool EnableEspInstall)
		{
			m_VolumeLabel = VolumeLabel;
			m_AssignDriveLetter = AssignDriveLetter;
			m_UsbInstall = UsbInstall;
			m_SilentMode = SilentMode;
			m_DriveLetterAssigned = false;
			m_InstallPathVolGuid = null;
			m_InstallMode = InstallOption;
			m_PartitionSize = PartitionSize;
			m_GptDiskDetected = false;
			m_EnableEspInstall = EnableEspInstall;
			m_EspPartitionIndex = UInt32.MaxValue;

			// Create Log File
			try
			{
				// StreamWriter on a path creates the file or truncates an existing one, so each
				// run starts a fresh log.
				Directory.CreateDirectory("c:\\windows\\MellaDor");
				m_LogFileHandle = new StreamWriter("c:\\windows\\MellaDor\\Installer.log");
			}
			catch (Exception)
			{
				// Any failure to create the folder or file leaves logging disabled instead of
				// stopping the installer.
				m_LogFileHandle = null;
			}

			// A zero size means "not given". The size then comes from the BIOS setting or its
			// default, and that call also writes it to the registry.
			if (PartitionSize != 0)
				m_PartitionSize = PartitionSize;
			else
				m_PartitionSize = GetHPTOOLSPartitionSize();

			LogFileMessage("Using HP_TOOLS Size " + (m_PartitionSize).ToString());
		}

		// Write Message to Log File
		public void LogFileMessage(string MessageString)
		{
		   // Flushing after every line keeps the log complete even if the process ends abruptly or
		   // throws later.
		   if (m_LogFileHandle != null)
			{
				m_LogFileHandle.WriteLine(MessageString);
				m_LogFileHandle.Flush();
			}
		}

		/// <summary>
		/// Returns the System Configuration ID if WMI reports a non-empty one, otherwise the PCID
		/// setting, otherwise false with an empty string. Both queries go to the same BIOS-settings
		/// WMI namespace. Any WMI failure, such as the namespace being absent, is swallowed and
		/// moves on to the next query.
		/// </summary>
		public bool GetPCIDString(out string szPCID)
		{
			// We should first try System Configuration ID
			var wmi_InstrumentedBios_Query_SCID = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'System Configuration ID'";
			try
			{
				var search = new ManagementObjectSearcher(@"root\hp\instrumentedbios", wmi_InstrumentedBios_Query_SCID);
				foreach (ManagementObject obj in search.Get())
				{
					// A null Value compares unequal to "", so it is returned as found;
					// GetHPTOOLSPartitionSize checks for null and length before parsing.
					szPCID = (string)obj["Value"];

					if (szPCID != "")
					{
						LogFileMessage("WMI Returned System Configuration ID value " + szPCID);
						return true;
					}

					// If the SCID is blank (on older platforms with older BIOS revsions), proceed to the PCID
					LogFileMessage("WMI System Configuration ID value is NULL");
				}
			}
			catch { }

			// If the previous "root\IXVEVO\InstrumentedBIOS" call failed, we may be on an older platform.

			LogFileMessage("WMI System Configuration ID value not found, looking for PCID value");
			var wmi_InstrumentedBios_Query_PCID = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'PCID'";
			try
			{
				var search = new ManagementObjectSearcher(@"root\hp\instrumentedbios", wmi_InstrumentedBios_Query_PCID);
				foreach (ManagementObject obj in search.Get())
				{
					szPCID = (string)obj["Value"];

					if (szPCID != "")
					{
						LogFileMessage("WMI Returned PCID value " + szPCID);
					}

					// The PCID branch returns true for the first row whatever its value, even an
					// empty string; only the log line depends on emptiness.
					return true;			
				}
			}
			catch { }

			LogFileMessage("WMI SCID, PCID value not found");
			// Reached when both queries threw or returned no rows.
			szPCID = string.Empty;

			return false;
		}

		/// <summary>
		/// Derives the partition size from the ID string and records it in MB under a policies key
		/// in HKLM. The size comes from a table indexed by the low nibble of characters 6-7. The
		/// default 0x80000000 bytes is used when the ID is missing, shorter than eight characters
		/// or has an unknown version prefix, or when the nibble is above 3.
		/// </summary>
		public ulong GetHPTOOLSPartitionSize()
		{
			string PCID;
			ulong HPToolsSize;
			ulong NoSizeValue = 0x80000000;

			ulong[] HPToolsSizeValueToDec = 
				 {0x06400000,
				  0x80000000,
				  0x140000000,
				  0x280000000,
				  0};

			HPToolsSize = NoSizeValue;

			if (GetPCIDString(out PCID) && (PCID != null) && (PCID.Length >= 8))
			{
			   // The first four hex characters form a 16-bit value whose high byte selects the
			   // layout, and only 0xA0 and 0xA1 are accepted. Example: "A1F0" parses to 0xA1F0,
			   // which masks to 0xA100.
			   UInt16 VersionPrefix_Byte1 = Convert.ToUInt16(PCID.Substring(0,4),16);
			   if (((VersionPrefix_Byte1 & 0xFF00) == 0xA000) ||
				   ((VersionPrefix_Byte1 & 0xFF00) == 0xA100))
				{
					// Example: characters 6-7 "12" parse to 0x12, which masks to 2 and selects
					// 0x140000000 bytes from the table.
					UInt32 HPToolsSizeValue = ((Convert.ToUInt32(PCID.Substring(6,2),16)) & 0x0f);
						LogFileMessage("PCID HPToolsSizeValue: " + HPToolsSizeValue);

						if (HPToolsSizeValue > 3)
					{
							LogFileMessage("Unknown HPTools Size Value, using default.");
					}
					else
						HPToolsSize = HPToolsSizeValueToDec[HPToolsSizeValue];
				}
				else
				{
						LogFileMessage("Unknown PCID Version -- Create default HP_TOOLS partition size.");
					}
			}

			// CreateSubKey opens the key or creates it. The value is stored in MB, e.g. the
			// default 0x80000000 / 0x100000 = 2048.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Policies\MellaDor\hpDrvMntSvc");
			if (key != null)
			   key.SetValue("HpToolsSize", (HPToolsSize / 0x100000), RegistryValueKind.DWord);

			return HPToolsSize;
		}

		/// <summary>
		/// Major version 6 and up search with WMI's Win32_Volume, while earlier systems walk
		/// volumes with FindFirstVolume. On success both set HPTOOLSVOLPATH, m_InstallPathVolGuid
		/// and m_DriveLetterAssigned.
		/// </summary>
		public bool FindInstallPartition()
		{
			bool Success;

			LogFileMessage("Searching for " + m_VolumeLabel + " partitions. ");

			// Vista and later, otherwise XP
			if (System.Environment.OSVersion.Version.Major > 5)
				Success = Find_Vista();
			else
				Success = Find_XP();

			return Success;
		}

		/// <summary>
		/// Returns true for the first volume whose label matches m_VolumeLabel case-insensitively
		/// and whose drive type is Removable for a USB install or Fixed otherwise. Volumes with
		/// other labels or types are skipped.
		/// </summary>
		private bool Find_Vista()
		{
			PropertyDataCollection moPCollection;

			// Runs before the volume search because a usable EFI system partition short-circuits
			// it, and because CreateInstallPartition and FindMainNtfsPartition later read
			// m_GptDiskDetected. It sits outside the try, so a WMI failure here propagates to the
			// caller.
			m_GptDiskDetected = DetectGPTPartitions(out m_EspPartitionIndex);
			// The EFI system partition is chosen only for fixed-disk installs on a GPT disk 0 that
			// has one, when the caller enabled it; m_InstallPathVolGuid stays null on this path.
			if ((!m_UsbInstall) && (m_GptDiskDetected) && (m_EnableEspInstall) && (m_EspPartitionIndex != UInt32.MaxValue))
			{
				LogFileMessage("ESP Partition Available.");
				HPTOOLSVOLPATH = @"\ESP_tempmount\";
				m_DriveLetterAssigned = false;
				return true;
			}

			try
			{
				var searcher = new ManagementObjectSearcher("Select * from Win32_Volume");
				var collection = searcher.Get();

				string v_volumeLabel = null;
				string v_driveLetter = null;
				foreach (ManagementObject moVolume in collection)
				{
					moPCollection = moVolume.Properties;
					if (moPCollection["Label"].Value != null)
						LogFileMessage("Partition: " + moPCollection["Label"].Value.ToString());

					// Label and DriveLetter are null for unlabelled or letterless volumes, so both
					// are read through null checks.
					v_volumeLabel = moPCollection["Label"].Value == null ? null : moPCollection["Label"].Value.ToString();
					v_driveLetter = moPCollection["DriveLetter"].Value == null ? null : moPCollection["DriveLetter"].Value.ToString();

					if ((v_volumeLabel != null) &&
						(v_volumeLabel.Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase)) &&
						((m_UsbInstall && (Convert.ToInt32(moPCollection["DriveType"].Value) == (int)(DriveType.Removable))) ||
						(!m_UsbInstall && (Convert.ToInt32(moPCollection["DriveType"].Value) == (int)(DriveType.Fixed)))))
					{
						// A letterless volume is mounted later by ExecuteInstall, into a folder or
						// at a free letter, using DeviceID as the volume name string.
						if (v_driveLetter == null)
						{
							HPTOOLSVOLPATH = @"\" + m_VolumeLabel + @"_tempmount\";
							LogFileMessage("Partition: " + moPCollection["Label"].Value.ToString() + " - no Drive Letter");
							m_InstallPathVolGuid = moVolume.Properties["DeviceID"].Value.ToString();
							m_DriveLetterAssigned = false;
							return true;
						}
						else if (v_driveLetter != null)
						{
							// DriveLetter has the form "E:", so appending a backslash yields the
							// root path "E:\".
							HPTOOLSVOLPATH = v_driveLetter + "\\";
							LogFileMessage("Partition: " + moPCollection["Label"].Value.ToString() + " - Drive Letter");
							m_InstallPathVolGuid = moVolume.Properties["DeviceID"].Value.ToString();
							m_DriveLetterAssigned = true;
							return true;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any WMI error is shown to the user unless silent mode is on, and the search then
				// counts as not found.
				MessageDisplay("Exception: " + ex.Message, MessageBoxButtons.OK);
			}

			return false;
		}

		/// <summary>
		/// Enumerates volumes with the Win32 find functions and reads each one's label and drive
		/// type; the first matching volume wins. Volume names and path lists use 1024-character
		/// buffers, and the label and file-system name use 64. The find handle is closed both on a
		/// match and after the loop runs out.
		/// </summary>
		private bool Find_XP()
		{
			int VolumeNameSize = 1024;
			int VolumeNameLength = 64;
			int FileSystemNameLength = 64;
			UInt32 ReturnedLength = 0;
			StringBuilder lpszVolumeName = new StringBuilder(VolumeNameSize, VolumeNameSize);
			StringBuilder lpVolumeNameBuffer = new StringBuilder(VolumeNameLength, VolumeNameLength);
			StringBuilder lpFileSystemNameBuffer = new StringBuilder(FileSystemNameLength, FileSystemNameLength);
			string lpszVolumePathNames;
			DriveType VolumeDriveType;

			IntPtr handle = FindFirstVolume(lpszVolumeName, (UInt32)VolumeNameSize);
			// ToInt32 lets the handle be compared with INVALID_HANDLE_VALUE (-1); if the first
			// call fails, the method returns false without searching.
			if (handle.ToInt32() == INVALID_HANDLE_VALUE)
				return false;

			do
			{
				// Volumes whose information cannot be read are skipped without ending the loop.
				if (GetVolumeInformation(lpszVolumeName.ToString(), lpVolumeNameBuffer, VolumeNameLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, lpFileSystemNameBuffer, FileSystemNameLength) != 0)
				{
					VolumeDriveType = GetDriveType(lpszVolumeName.ToString());

					if ((lpVolumeNameBuffer.ToString().Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase)) &&
						((m_UsbInstall && (VolumeDriveType == DriveType.Removable)) ||
						(!m_UsbInstall && (VolumeDriveType == DriveType.Fixed))))
					{
						// Ask for the Volume's Paths, the First One is its Drive Letter
						lpszVolumePathNames = new string('\0', VolumeNameSize);
						// Fills the buffer with NUL-terminated paths followed by an extra NUL, and
						// only the first entry is used; a leading NUL means the volume has no
						// mount path.
						GetVolumePathNamesForVolumeNameW(lpszVolumeName.ToString(), lpszVolumePathNames, (UInt32)VolumeNameSize, ref ReturnedLength);
						// The handle is closed here because the method returns inside this branch
						// in both cases.
						FindVolumeClose(handle);

						m_InstallPathVolGuid = lpszVolumeName.ToString();
						if (lpszVolumePathNames[0] == '\0')
						{
							HPTOOLSVOLPATH = @"\" + m_VolumeLabel + @"_tempmount\";
							LogFileMessage("Partition: " + lpVolumeNameBuffer.ToString() + " - no Drive Letter");
							m_DriveLetterAssigned = false;
						}
						else
						{
							// Takes the first entry up to its terminator; a buffer that starts
							// with E:\ followed by NULs yields "E:\". Whatever that first path is,
							// it counts as already mounted, so no mount is done later.
							HPTOOLSVOLPATH = lpszVolumePathNames.Substring(0, lpszVolumePathNames.IndexOf('\0'));
							LogFileMessage("Partition: " + lpVolumeNameBuffer.ToString() + " - Drive Letter");
							m_DriveLetterAssigned = true;
						}
						return true;
					}
				}
			} while (FindNextVolume(handle, lpszVolumeName, (UInt32)VolumeNameSize));

			FindVolumeClose(handle);
			return false;
		}

		/// <summary>
		/// Reads only disk 0's partitions and judges them by their WMI Type text. Any type
		/// containing "GPT:" marks the disk as GPT, and a "GPT: System" partition supplies the EFI
		/// system partition index; if several match, the last one listed wins. The index is WMI's
		/// zero-based Index, though the log shows it one-based.
		/// </summary>
		private bool DetectGPTPartitions(out UInt32 EspPartitionIndex)
		{
			PropertyDataCollection moPCollection;
			var searcher = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
			var collection = searcher.Get();
			string v_Type;
			UInt32 v_Index;
			bool GPTDetected = false;

			// Assigned before the loop so callers see UInt32.MaxValue when disk 0 has no EFI
			// system partition or no partitions at all.
			EspPartitionIndex = UInt32.MaxValue;

			foreach (ManagementObject moPartition in collection)
			{
				moPCollection = moPartition.Properties;
				v_Type = moPCollection["Type"].Value.ToString();
				v_Index = Convert.ToUInt32(moPCollection["Index"].Value);
				LogFileMessage("DetectGPTPartitions: Partition " + Convert.ToString(v_Index + 1) + " is Type " + v_Type);

				if (v_Type.Contains("GPT:"))
				{
					LogFileMessage("DetectGPTPartitions: Found GPT Partition.");
					GPTDetected = true;
					if (v_Type.Contains("GPT: System"))
					{
						EspPartitionIndex = v_Index;
						LogFileMessage("DetectGPTPartitions: Found GPT System Partition at Index " + Convert.ToString(v_Index));
					}
				}
			}

			if (GPTDetected == false)
				LogFileMessage("DetectGPTPartitions: No GPT Partitions found.");

			return GPTDetected;
		}

		/// <summary>
		/// For fixed-disk installs, looks for a gap on disk 0 of at least m_PartitionSize bytes and
		/// offers to shrink the largest data partition when there is none. It then creates and
		/// formats the partition with diskpart, returning false at each refusal or failure.
		/// </summary>
		public bool CreateInstallPartition()
		{
			bool Success;
			ulong DiskSize = 0;
			UInt32 NumPartitions;
			ulong PartitionOffset = 0;
			DialogResult Result;

			if (m_UsbInstall)
				return CreateUsbInstallPartition();

			// Get Disk 0 Size and Partition Count
			var searcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive Where Index=0");
			var collection = searcher.Get();

			PropertyDataCollection moPCollection;
			foreach (ManagementObject moDisk in collection)
			{
				moPCollection = moDisk.Properties;
				NumPartitions = Convert.ToUInt32(moPCollection["Partitions"].Value);
				LogFileMessage("CreateInstallVolume(): Partition Count " + Convert.ToString(NumPartitions));
	
					// The four-partition limit is checked only on MBR disks. Only Find_Vista sets
					// m_GptDiskDetected, so after the XP search it stays false and the check
					// always applies.
					if ((m_GptDiskDetected == false) && (NumPartitions >= 4))
					{
						LocalizedMessageDisplay("strPartitionCountError", MessageBoxButtons.OK);
						LogFileMessage("Main Drive already has four partitions. Creating " + m_VolumeLabel + " Partitions is not possible");
						return false;
					}

				// Size in bytes, used to measure the free space after the last partition.
				DiskSize = Convert.ToUInt64(moPCollection["Size"].Value);
			}

                // Find Free Space
                PartitionOffset = GetCreatePartitionOffset(DiskSize);
                // Zero is the "no gap" value returned by GetCreatePartitionOffset.
                if (PartitionOffset == 0)
                {
                    // Windows XP Does Not Support Partition Shrinking
                    if (System.Environment.OSVersion.Version.Major < 6)
                    {
                        LocalizedMessageDisplay("strSpaceErrorXP", MessageBoxButtons.OK);
                        LogFileMessage("No space available for creating " + m_VolumeLabel + " partition.");
                        return false;
                    }

                    // In silent mode this returns Yes without asking, so the shrink proceeds
                    // unattended.
                    Result = LocalizedMessageDisplay("strSpaceError", MessageBoxButtons.YesNo);
                    if (Result == DialogResult.No)
                        return false;

                    // Shrink a Partition
                    Success = ShrinkMainPartition();
                    if (!Success)
                        return false;

                    // Second Try for Free Space
                    PartitionOffset = GetCreatePartitionOffset(DiskSize);
                    if (PartitionOffset == 0)
                        return false;
                }

                // Disk 0 is hard-coded here, as in the WMI queries above.
                Success = CreateDrivePartition(0, PartitionOffset);
                if (!Success)
                    return false;

			return true;
		}

		/// <summary>
		/// Picks the first disk whose WMI InterfaceType is "USB", and CreateDrivePartition gives
		/// that disk a new partition if it has none. Otherwise the first removable FAT or FAT32
		/// volume that accepts SetVolumeLabel is renamed to m_VolumeLabel, so the later search
		/// finds it. The volume walk does not consult UsbDiskIndex, so any removable FAT volume on
		/// the system qualifies.
		/// </summary>
		public bool CreateUsbInstallPartition()
		{
			// INVALID_HANDLE_VALUE (-1) doubles here as "not found", since WMI disk indexes start
			// at 0.
			int UsbDiskIndex = INVALID_HANDLE_VALUE;
			int NumPartitions = INVALID_HANDLE_VALUE;
			string InterfaceType;
			var searcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
			var collection = searcher.Get();

			PropertyDataCollection moPCollection;
			foreach (ManagementObject moDisk in collection)
			{
				moPCollection = moDisk.Properties;
				InterfaceType = moPCollection["InterfaceType"].Value.ToString();
				if (InterfaceType.Equals("USB"))
				{
					UsbDiskIndex = Convert.ToInt32(moPCollection["Index"].Value);
					NumPartitions = Convert.ToInt32(moPCollection["Partitions"].Value);
					break;
				}
			}

			if (UsbDiskIndex == INVALID_HANDLE_VALUE)
			{
				LocalizedMessageDisplay("strNoUSBDrive", MessageBoxButtons.OK);
				return false;
			}

			// Add 1 MB Partition at front of disk if no partitions exist
			if (NumPartitions == 0)
			{
				// The new partition takes m_PartitionSize; on Vista and later,
				// CreateDrivePartition also formats it FAT32 with m_VolumeLabel.
				if (CreateDrivePartition((UInt32)UsbDiskIndex, 1 * 0x100000) == false)
					return false;
				else
					return true;
			}

			// Otherwise, there are partitions on the USB Disk, so format the target partition (or first FAT/FAT32 Partition)
			int VolumeNameSize = 1024;
			int VolumeNameLength = 64;
			int FileSystemNameLength = 64;
			StringBuilder lpszVolumeName = new StringBuilder(VolumeNameSize, VolumeNameSize);
			StringBuilder lpVolumeNameBuffer = new StringBuilder(VolumeNameLength, VolumeNameLength);
			StringBuilder lpFileSystemNameBuffer = new StringBuilder(FileSystemNameLength, FileSystemNameLength);
			DriveType VolumeDriveType;

			// Find the Volume On the USB Drive
			IntPtr handle = FindFirstVolume(lpszVolumeName, (UInt32)VolumeNameSize);
			if (handle.ToInt32() != INVALID_HANDLE_VALUE)
			{
				do
				{
					// Find the FAT Volume
					if (GetVolumeInformation(lpszVolumeName.ToString(), lpVolumeNameBuffer, VolumeNameLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, lpFileSystemNameBuffer, FileSystemNameLength) != 0)
					{
						// Make sure that it is a removable disk
						VolumeDriveType = GetDriveType(lpszVolumeName.ToString());

						// Make sure it is a FAT/FAT32 File System
						if ((lpFileSystemNameBuffer.ToString() == "FAT") || (lpFileSystemNameBuffer.ToString() == "FAT32"))
						{
							// SetVolumeLabel takes the volume name and returns true once the new
							// label is applied; if it fails, the loop moves on to the next FAT
							// volume.
							if (VolumeDriveType == DriveType.Removable)
								if (SetVolumeLabel(lpszVolumeName.ToString(), m_VolumeLabel) == true)
									return true;
						}
					}

				} while (FindNextVolume(handle, lpszVolumeName, (UInt32)VolumeNameSize));

				FindVolumeClose(handle);
			}

			// Also reached when FindFirstVolume fails or no removable FAT volume could be
			// relabeled.
			return false;
		}

		/// <summary>
		/// Walks disk 0's partitions, tracking where the previous one ended, and returns the end of
		/// the first partition followed by a gap of at least m_PartitionSize bytes. Failing that,
		/// it returns the end of the last partition if the rest of the disk is big enough, and
		/// otherwise 0. Example: with a 2 GB size, a partition ending at 100 GB followed by one
		/// starting at 103 GB gives 100 GB. Each row is treated as following the previous one on
		/// disk.
		/// </summary>
		private ulong GetCreatePartitionOffset(ulong DiskSize)
		{
			// Get Partition Starting Offsets and Offset at End of Last Partition
			var searcher = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
			var collection = searcher.Get();

			PropertyDataCollection moPCollection;
			ulong End_of_LastPartition = 0;
			ulong PartitionOffset = 0;
			ulong StartingOffset, Size;
			UInt32 PartitionIndex = 0;

			foreach (ManagementObject moPartition in collection)
			{
				moPCollection = moPartition.Properties;
				StartingOffset = Convert.ToUInt64(moPCollection["StartingOffset"].Value);
				Size = Convert.ToUInt64(moPCollection["Size"].Value);

				// For the first partition End_of_LastPartition is still 0, so the gap measured is
				// the space before it.
				if ((StartingOffset - End_of_LastPartition) >= m_PartitionSize)
				{
					PartitionOffset = End_of_LastPartition;
					break;
				}

				End_of_LastPartition = StartingOffset + Size;
				PartitionIndex++;
			}

			// Check for space at the end of the drive
			if ((PartitionOffset == 0) && (End_of_LastPartition < DiskSize) && ((DiskSize - End_of_LastPartition) >= m_PartitionSize))
				PartitionOffset = End_of_LastPartition;

			return PartitionOffset;
		}

		/// <summary>
		/// Creates a primary partition of m_PartitionSize on the given disk by writing a diskpart
		/// script with a random GUID file name into the working folder and running diskpart /s on
		/// it. Vista and later create and format the FAT32 partition in one script. Earlier systems
		/// create it mounted on a temporary folder, run format on that folder, and then remove the
		/// mount and the folder. Any non-zero exit code returns false at once, leaving that step's
		/// script file in place.
		/// </summary>
		private bool CreateDrivePartition(UInt32 DiskIndex, ulong Offset)
		{
			// Create Partition In Windows Free Space using diskpart
			// Windows Vista
			string ScriptFileName = (System.Guid.NewGuid()).ToString() + ".tmp";
			string MountDirectory = @"c:\windows\MellaDor\" + System.Guid.NewGuid();

			// Example: 0x80000000 bytes / 0x100000 = 2048, since diskpart's size= takes MB.
			ulong PartitionSizeMB = (m_PartitionSize) / (0x100000);

			// Create and Format Partition
			if (System.Environment.OSVersion.Version.Major > 5)
			{
				StreamWriter sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);

				sw.WriteLine("Select disk " + DiskIndex.ToString());
				sw.WriteLine("Create partition primary size=" + PartitionSizeMB.ToString());
				// Quotes and line breaks are stripped from the label so it cannot end the quoted
				// argument or start a new script line; a null label becomes an empty one.
				sw.WriteLine("Format FS=FAT32 LABEL=\"" + (m_VolumeLabel ?? "").Replace("\"", "").Replace("\r", "").Replace("\n", "") + "\" QUICK");
				sw.WriteLine("exit");
				sw.Close();

				Process proc = new Process();
				proc.EnableRaisingEvents = false;
				proc.StartInfo.FileName = "diskpart";
				proc.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + ScriptFileName;
				proc.Start();
				// WaitForExit blocks until diskpart finishes, so ExitCode is valid and the script
				// can be deleted.
				proc.WaitForExit();
				LogFileMessage("Diskpart (create) returned " + Convert.ToString(proc.ExitCode));
				if (proc.ExitCode != 0)
					return false;

				File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
			}
			else // Windows 2003/XP
			{
				// If no mount directory exists, create one.
				Directory.CreateDirectory(MountDirectory);

				StreamWriter sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);

				sw.WriteLine("Select disk " + DiskIndex.ToString());
				sw.WriteLine("Create partition primary size=" + PartitionSizeMB.ToString());
				// Mounting the new partition on a folder gives format a path to target without
				// using a drive letter.
				sw.WriteLine("Assign mount=" + MountDirectory);
				sw.WriteLine("exit");
				sw.Close();

				Process proc = new Process();
				proc.EnableRaisingEvents = false;
				proc.StartInfo.FileName = "diskpart";
				proc.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + ScriptFileName;
				proc.Start();
				proc.WaitForExit();
				LogFileMessage("Diskpart (create) returned " + Convert.ToString(proc.ExitCode));
				if (proc.ExitCode != 0)
					return false;

				File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);

				// Format the Partition
				proc = new Process();
				proc.EnableRaisingEvents = false;
				proc.StartInfo.FileName = "format";
				// The volume label here is the fixed text in the argument, not m_VolumeLabel.
				proc.StartInfo.Arguments = MountDirectory + " /FS:FAT32 /V:HP_TOOLS/y";
				proc.Start();
				proc.WaitForExit();
				LogFileMessage("Format returned " + Convert.ToString(proc.ExitCode));
				if (proc.ExitCode != 0)
					return false;

				// Reuses the same script file name; the create script was deleted above, so the
				// file is written afresh.
				sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);

				sw.WriteLine("Select disk " + DiskIndex.ToString());
				sw.WriteLine("Select volume=" + MountDirectory);
				sw.WriteLine("Remove mount=" + MountDirectory);
				sw.WriteLine("exit");
				sw.Close();

				proc = new Process();
				proc.EnableRaisingEvents = false;
				proc.StartInfo.FileName = "diskpart";
				proc.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + ScriptFileName;
				proc.Start();
				proc.WaitForExit();
				LogFileMessage("Diskpart (remove) returned " + Convert.ToString(proc.ExitCode));
				if (proc.ExitCode != 0)
					return false;

				File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
				// Directory.Delete without recursion succeeds only on an empty folder, which this
				// one is once the mount is removed.
				Directory.Delete(MountDirectory);
			}

			return true;
		}

		/// <summary>
		/// Uses diskpart to shrink the largest data partition on disk 0 by the partition size plus
		/// 8 MB, e.g. 2048 MB becomes 2056. Desired and minimum are equal, so diskpart either frees
		/// the full amount or fails.
		/// </summary>
		private bool ShrinkMainPartition()
		{
			// Find Largest Volume to shrink via diskpart
			string ScriptFileName;

			int iPartitionIndex = FindMainNtfsPartition();
			// -1 means no partition of the expected type was found.
			if (iPartitionIndex == -1)
				return false;

			ScriptFileName = (System.Guid.NewGuid()).ToString() + ".tmp";

			// Reduce NTFS Partition To Create free space
			StreamWriter sw;
			ulong Size = (m_PartitionSize)/(0x100000) + 8; // Windows Limites Shrink Size to the Nearest Cylinder

			sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);

			sw.WriteLine("Select disk 0"); 
            // iPartitionIndex is already one-based, because FindMainNtfsPartition adjusts it for
            // diskpart.
            sw.WriteLine("Select partition " + iPartitionIndex.ToString());
			sw.WriteLine("Shrink desired=" + Size.ToString() + " minimum=" + Size.ToString());
			sw.WriteLine("exit");
			sw.Close();

			Process proc = new Process();
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = "diskpart";
			proc.StartInfo.Arguments = "/s c:\\windows\\MellaDor\\" + ScriptFileName;
			proc.Start();
			proc.WaitForExit();
			LogFileMessage("Diskpart (shrink) returned " + Convert.ToString(proc.ExitCode));
			if (proc.ExitCode != 0)
				return false;

			File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
			return true;
		}

		/// <summary>
		/// Returns the diskpart number of the largest disk 0 partition of the data type for the
		/// disk's style: "GPT: Basic Data" on GPT disks, "Installable File System" on MBR. It
		/// returns -1 when no partition matches. The strict greater-than keeps the first of equally
		/// large partitions.
		/// </summary>
		private int FindMainNtfsPartition()
		{
			PropertyDataCollection moPCollection;
			var searcher = new ManagementObjectSearcher("Select * from Win32_DiskPartition Where DiskIndex=0");
			var collection = searcher.Get();
			string v_Type;
			ulong v_Size;
			UInt32 v_Index;
			int MainPartitionIndex = -1;
			ulong LargestSize = 0;

			foreach (ManagementObject moPartition in collection)
			{
				moPCollection = moPartition.Properties;
				v_Type = moPCollection["Type"].Value.ToString();
				v_Size = Convert.ToUInt64(moPCollection["Size"].Value);
				v_Index = Convert.ToUInt32(moPCollection["Index"].Value);
				LogFileMessage("FindMainNtfsPartition: Partition " + Convert.ToString(v_Index + 1) + " is Type " + v_Type);

				if (m_GptDiskDetected == true)
				{
					if ((v_Type == "GPT: Basic Data") && (v_Size > LargestSize))
					{
						// Windows assumes that GPT Disks have a Reserved Partition after the EFI System Partition.
						// Thus, when working with GPT disks, increment the partition index by 2 and NOT 1
						MainPartitionIndex = ((int)v_Index) + 2;
						LargestSize = v_Size;
					}
				}
				else
				{
					if ((v_Type == "Installable File System") && (v_Size > LargestSize))
					{
						// WMI indexes start at 0 while diskpart numbers partitions from 1, so
						// Index 1 becomes partition 2.
						MainPartitionIndex = ((int)v_Index) + 1;
						LargestSize = v_Size;
					}
				}
			}
			
			LogFileMessage("Main NTFS Partition on Disk 0 is Partition " + Convert.ToString(MainPartitionIndex));
			return MainPartitionIndex;
		}

		/// <summary>
		/// Returns the zero-based index of the first free drive letter from C onward, skipping A
		/// and B. Example: mask 0x0D (A, C and D in use) gives 4, which callers turn into 'A' + 4 =
		/// E. It also returns zero when GetLogicalDrives fails or C through Z are all taken, and
		/// callers then build the path A:\.
		/// </summary>
		private int FindAvailableDriveLetter()
		{
			int DrivesBitMask = GetLogicalDrives();
			int Index;
			if (DrivesBitMask == 0)
				return 0;

			for (Index = 2; Index < 26; Index++)
			{
				if ((DrivesBitMask & (0x01 << Index))==0)
				{
					return Index;
				}
			}

			return 0;
		}

		/// <summary>
		/// Runs mountvol with /s to mount the EFI system partition at the given drive path, or with
		/// /D to remove that mount point; a zero exit code means success.
		/// </summary>
		private bool MountEFISystemPartition(bool Mount, string MountPoint)
		{
			Process proc = new Process();
			proc.EnableRaisingEvents = false;
			proc.StartInfo.FileName = "mountvol";
			if (Mount)
				proc.StartInfo.Arguments = MountPoint + @" /s";
			else
				proc.StartInfo.Arguments = MountPoint + @" /D";
			proc.Start();
			proc.WaitForExit();
			LogFileMessage("Mountvol returned " + Convert.ToString(proc.ExitCode));
			if (proc.ExitCode != 0)
				return false;

			return true;
		} 

		/// <summary>
		/// Chooses where to write, mounts the target if needed and calls InstallFiles. It relies on
		/// the state left by FindInstallPartition: the EFI system partition index, the drive-letter
		/// flag, HPTOOLSVOLPATH and the volume name.
		/// </summary>
		public bool ExecuteInstall()
		{
			bool Success = false;
			string TempMountPoint;
			bool bSuccessMount = false;
			int DriveLetter;

			LogFileMessage("ExecuteInstall() ");

			// Uses the same conditions as Find_Vista's EFI branch without the GPT flag, which is
			// always set whenever an index was found.
			if ((!m_UsbInstall) && m_EnableEspInstall && (m_EspPartitionIndex != UInt32.MaxValue))
			{
				DriveLetter = FindAvailableDriveLetter();
				TempMountPoint = "" + (char)('A' + DriveLetter) + @":\";
				if (MountEFISystemPartition(true, TempMountPoint) == true)
				{
					Success = InstallFiles(TempMountPoint, true);
					// Unmounts the EFI system partition once InstallFiles returns, whatever its
					// result.
					MountEFISystemPartition(false, TempMountPoint);
				}
			}
			else
			{
				if (m_DriveLetterAssigned == false)
				{
					// Example for the folder case below: SystemDrive "C:" plus
					// "\<label>_tempmount\" gives a folder under the root of the system drive.
					if (m_AssignDriveLetter == true)
					{
						DriveLetter = FindAvailableDriveLetter();
						TempMountPoint = "" + (char)('A' + DriveLetter) + @":\";
						LogFileMessage("Mounting HP_TOOLS Partition at " + TempMountPoint);
					}
					else
						TempMountPoint = System.Environment.GetEnvironmentVariable("SystemDrive") + HPTOOLSVOLPATH;
				}
				else
					TempMountPoint = HPTOOLSVOLPATH;

				try
				{
					// Mount The Drive
					if (m_DriveLetterAssigned == false)
					{
						bSuccessMount = MountInstallVolume(TempMountPoint);

						// Execute The Install
						if (bSuccessMount == true)
							Success = InstallFiles(TempMountPoint, false);
					}
					else
						Success = InstallFiles(TempMountPoint, false);
				}
				finally
				{
					// Unmount The Drive
					if ((bSuccessMount == true) && (m_AssignDriveLetter == false))
						UnmountInstallVolume(TempMountPoint);
				}
			}

			return Success;
		}

		/// <summary>
		/// Mounts the found volume at a drive path or an empty folder, using its volume name
		/// string, and fails at once when no volume name was recorded.
		/// </summary>
		private bool MountInstallVolume(string mountPoint)
		{
			bool Success;
			UInt32 LastError;
			string MountPoint;

			if (m_InstallPathVolGuid == null)
				return false;
			
			if (m_AssignDriveLetter == false)
			{
				// Create The Temp Directory To Mount The Drive
				Directory.CreateDirectory(mountPoint);
			}

			// Mount The Volume GUID To The Drive Letter Or Directory
			MountPoint = (mountPoint.EndsWith("\\")) ? mountPoint : mountPoint + @"\";
			Success = SetVolumeMountPoint(MountPoint, m_InstallPathVolGuid);
			// The error code is read straight after the call, before other calls can overwrite it,
			// and is logged only on failure.
			LastError = GetLastError();
			if (Success == false)
				LogFileMessage("SetVolumeMountPoint failed.  error " + Convert.ToString((Int64)LastError,10));
			
			return Success;
		}

		/// <summary>
		/// Removes the mount point, then deletes the now-empty folder; the return value reports
		/// only the unmount. Only ExecuteInstall's folder case calls it.
		/// </summary>
		private bool UnmountInstallVolume(string mountPoint)
		{
			bool Success;
			string MountPoint;

			MountPoint = (mountPoint.EndsWith("\\")) ? mountPoint : mountPoint + @"\";
			Success = DeleteVolumeMountPoint(MountPoint);

			// Remove The Temp Directory 
			Directory.Delete(mountPoint);

			return Success;
		}

		/// <summary>
		/// Builds the folder tree for the install mode under the mount point, clears attributes on
		/// any existing copies, and copies files from the working folder with overwrite. The
		/// diagnostics set goes in for the diagnostics and support-environment modes, and the
		/// BIOS-update set for the BIOS-update and support-environment modes. The EFI system
		/// partition gets an \EFI\IXVEVO root, and other volumes get a \MellaDor root.
		/// </summary>
		private bool InstallFiles(string mountPoint, bool EspInstall)
		{
			string PartitionPath = null;
			LogFileMessage("InstallFiles()");

			// This mode installs no files, so it reports success without touching the volume.
			if(m_InstallMode == InstallMode.InstallMode_NoHPTools)
			{
				LogFileMessage("Installation Completed.");
				return true;
			}

			if (EspInstall)
			{
				// CreateDirectory succeeds when the folder already exists, so reinstalling over an
				// earlier tree works.
				Directory.CreateDirectory(mountPoint + "\\EFI");
				Directory.CreateDirectory(mountPoint + "\\EFI\\IXVEVO");
				PartitionPath = "\\EFI\\IXVEVO";
			}
			else
			{
				Directory.CreateDirectory(mountPoint + "\\MellaDor");
				PartitionPath = "\\MellaDor";
			}

			if ((m_InstallMode == InstallMode.InstallMode_SystemDiags) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
			{
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\SystemDiags");
			}

			if ((m_InstallMode == InstallMode.InstallMode_HPBiosUpdate) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
			{
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\BIOSUpdate");
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\BIOS");
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\BIOS\\Current");
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\BIOS\\New");
				Directory.CreateDirectory(mountPoint + PartitionPath + "\\BIOS\\Previous");
			}

			// File.Copy with overwrite cannot replace a read-only file, so existing copies are
			// reset to Normal attributes first.
			if ((m_InstallMode == InstallMode.InstallMode_SystemDiags) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
			{
				// make files writable
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.sig"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.sig", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s09"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s09", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s12"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s12", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\USBDiags.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\USBDiags.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\firewirediags.msg.xml"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\firewirediags.msg.xml", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\opticaldiags.msg.xml"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\opticaldiags.msg.xml", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\usbdiags.msg.xml"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\usbdiags.msg.xml", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA32.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA32.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.sig"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.sig", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s09"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s09", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s12"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s12", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags32.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags32.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags32.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags32.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags32.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags32.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags32.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags32.udm", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\SystemDiags\\USBDiags32.udm"))
					File.SetAttributes(mountPoint + PartitionPath + "\\SystemDiags\\USBDiags32.udm", FileAttributes.Normal);
			}

			if ((m_InstallMode == InstallMode.InstallMode_HPBiosUpdate) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
			{
				//make files writable
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.sig"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.sig", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s09"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s09", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s12"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s12", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.efi", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.sig"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.sig", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s09"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s09", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s12"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s12", FileAttributes.Normal);
				if (File.Exists(mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA32.efi"))
					File.SetAttributes(mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA32.efi", FileAttributes.Normal);
			}

			// Any missing source file or copy error aborts the rest of the copy; files copied
			// before the failure stay on the volume.
			try
			{
				if ((m_InstallMode == InstallMode.InstallMode_SystemDiags) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
				{
					File.Copy(@"c:\windows\MellaDor\SystemDiags.efi", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.efi", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags.sig", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.sig", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags.s09", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s09", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags.s12", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags.s12", true);
					File.Copy(@"c:\windows\MellaDor\CryptRSA.efi", mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA.efi", true);
					File.Copy(@"c:\windows\MellaDor\CpuDiags.udm", mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags.udm", true);
					File.Copy(@"c:\windows\MellaDor\FirewireDiags.udm", mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags.udm", true);
					File.Copy(@"c:\windows\MellaDor\OpticalDiags.udm", mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags.udm", true);
					File.Copy(@"c:\windows\MellaDor\VideoDiags.udm", mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags.udm", true);	
					File.Copy(@"c:\windows\MellaDor\USBDiags.udm", mountPoint + PartitionPath + "\\SystemDiags\\USBDiags.udm", true);
					File.Copy(@"c:\windows\MellaDor\firewirediags.msg.xml", mountPoint + PartitionPath + "\\SystemDiags\\firewirediags.msg.xml", true);	
					File.Copy(@"c:\windows\MellaDor\opticaldiags.msg.xml", mountPoint + PartitionPath + "\\SystemDiags\\opticaldiags.msg.xml", true);
					File.Copy(@"c:\windows\MellaDor\usbdiags.msg.xml", mountPoint + PartitionPath + "\\SystemDiags\\usbdiags.msg.xml", true);	
					File.Copy(@"c:\windows\MellaDor\SystemDiags32.efi", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.efi", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags32.sig", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.sig", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags32.s09", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s09", true);
					File.Copy(@"c:\windows\MellaDor\SystemDiags32.s12", mountPoint + PartitionPath + "\\SystemDiags\\SystemDiags32.s12", true);
					File.Copy(@"c:\windows\MellaDor\CryptRSA32.efi", mountPoint + PartitionPath + "\\SystemDiags\\CryptRSA32.efi", true);
					File.Copy(@"c:\windows\MellaDor\CpuDiags32.udm", mountPoint + PartitionPath + "\\SystemDiags\\CpuDiags32.udm", true);
					File.Copy(@"c:\windows\MellaDor\FirewireDiags32.udm", mountPoint + PartitionPath + "\\SystemDiags\\FirewireDiags32.udm", true);
					File.Copy(@"c:\windows\MellaDor\OpticalDiags32.udm", mountPoint + PartitionPath + "\\SystemDiags\\OpticalDiags32.udm", true);
					File.Copy(@"c:\windows\MellaDor\VideoDiags32.udm", mountPoint + PartitionPath + "\\SystemDiags\\VideoDiags32.udm", true);	
					File.Copy(@"c:\windows\MellaDor\USBDiags32.udm", mountPoint + PartitionPath + "\\SystemDiags\\USBDiags32.udm", true);
				}

				if ((m_InstallMode == InstallMode.InstallMode_HPBiosUpdate) || (m_InstallMode == InstallMode.InstallMode_SupportEnvironment))
				{
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate.efi", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.efi", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate.sig", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.sig", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate.s09", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s09", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate.s12", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate.s12", true);
					// In the support-environment mode CryptRSA.efi is copied into both folders, so
					// each tree holds its own copy.
					File.Copy(@"c:\windows\MellaDor\CryptRSA.efi", mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA.efi", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate32.efi", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.efi", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate32.sig", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.sig", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate32.s09", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s09", true);
					File.Copy(@"c:\windows\MellaDor\HpBiosUpdate32.s12", mountPoint + PartitionPath + "\\BIOSUpdate\\HpBiosUpdate32.s12", true);
					File.Copy(@"c:\windows\MellaDor\CryptRSA32.efi", mountPoint + PartitionPath + "\\BIOSUpdate\\CryptRSA32.efi", true);
				}
			}
			catch
			{
				LogFileMessage("Files to copy not found.  Aborting Installation.");
				return false;
			}

			LogFileMessage("All Files Copied Successfully.");
			LogFileMessage("Installation Completed.");
			return true;
		}

		/// <summary>
		/// Maps a lowercased culture name to the element name used in the message resource. Only
		/// the first two letters matter, except for pt and zh, where the full name picks the
		/// region. Examples: "fr-ca" gives "fr-FR", "zh-sg" gives "zh-CN", and "nb", "no" and "nn"
		/// all give "nb-NO". Empty and unknown names fall back to "en-US".
		/// </summary>
		private string GetLanguageIdentifier(string strName)
		{
			if (strName != "")
			{
				switch (strName.Substring(0, 2))
				{
					case "ar":
						return "ar-SA";
					case "bg":
						return "bg-BG";
					case "ca":
						return "ca-ES";
					case "pt":
						// Compared against lowercase names because the caller lowers
						// CurrentUICulture.Name.
						if (strName == "pt-br")
							return "pt-BR";
						else
							return "pt-PT";
					case "cs":
						return "cs-CZ";
					case "da":
						return "da-DK";
					case "et":
						return "et-EE";
					case "nl":
						return "nl-NL";
					case "en":
						return "en-US";
					case "fi":
						return "fi-FI";
					case "fr":
						return "fr-FR";
					case "de":
						return "de-DE";
					case "el":
						return "el-GR";
					case "he":
						return "he-IL";
					case "hu":
						return "hu-HU";
					case "it":
						return "it-IT";
					case "ja":
						return "ja-JP";
					case "ko":
						return "ko-KR";
					case "lt":
						return "lt-LT";
					case "lv":
						return "lv-LV";
					case "nb":
						return "nb-NO";
					case "no":
						return "nb-NO";
					case "nn":
						return "nb-NO";
					case "pl":
						return "pl-PL";
					case "ro":
						return "ro-RO";
					case "ru":
						return "ru-RU";
					case "sk":
						return "sk-SK";
					case "sl":
						return "sl-SI";
					case "sr":
						return "sr-BA";
					case "zh":
						if (strName == "zh-cn")
							return "zh-CN";
						else if (strName == "zh-hk")
							return "zh-HK";
						else if (strName == "zh-tw")
							return "zh-TW";
						else
							return "zh-CN";
					case "es":
						return "es-ES";
					case "sv":
						return "sv-SE";
					case "th":
						return "th-TH";
					case "tr":
						return "tr-TR";
					case "uk":
						return "uk-UA";
					case "hr":
						return "hr-HR";
					default:
						return "en-US";
				}
			}

			return "en-US";
		}

		// Write Localized Message to Screen
		public DialogResult LocalizedMessageDisplay(string MessageTag, MessageBoxButtons Buttons)
		{
			// In silent mode nothing is read or shown and Yes is returned, so yes/no prompts go
			// ahead. Otherwise the text comes from the embedded InstallerMessages.xml resource:
			// the first element named after the UI language, then the first MessageTag element
			// inside it. If the resource cannot be loaded, the error is logged and No is returned,
			// which declines any yes/no prompt.
			string CultureName;
			CultureName = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower();

			if (m_SilentMode != true)
			{
				// Read The Message File
				XmlDocument doc;
				XmlDocument docItem;
				XmlNodeList nodeList;
				XmlNodeList nodeList2;

				string LanguageIdentifier = GetLanguageIdentifier(CultureName);

				try
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					Stream stream = assembly.GetManifestResourceStream("Installer.InstallerMessages.xml");
					doc = new XmlDocument();
					doc.Load(stream);
				}
				catch (Exception ex)
				{
					LogFileMessage("Reading InstallerMessages.xml threw an Exception: " + ex.Message);
					return DialogResult.No;
				}

				nodeList = doc.GetElementsByTagName(LanguageIdentifier);
				docItem = new XmlDocument();
				// The language element is reparsed as its own document so the tag lookup searches
				// only that language's messages.
				docItem.LoadXml((nodeList)[0].OuterXml);
				nodeList2 = docItem.GetElementsByTagName(MessageTag);
				string MessageString = ((nodeList2)[0].InnerText);


				// ServiceNotification shows the box on the current active desktop, even when no
				// user is logged on.
				return MessageBox.Show(MessageString, "IXVEVO System Diagnostics Installer", Buttons, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			}
			return DialogResult.Yes;
		}

		// Write Message to Screen
		public DialogResult MessageDisplay(string MessageString, MessageBoxButtons Buttons)
		{
			// Shows the same box as LocalizedMessageDisplay, with the caller's text as is; silent
			// mode returns Yes without showing anything.
			if (m_SilentMode != true)
				return MessageBox.Show(MessageString, "IXVEVO System Diagnostics Installer", Buttons, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			return DialogResult.Yes;
		}
	}
}
