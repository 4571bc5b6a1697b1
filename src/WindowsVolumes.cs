using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SackRecover;

/// <summary>A drive letter's volume, as The Sleuth Kit reads it: its own device, or its place on the physical disk.</summary>
internal sealed record DriveVolume(string Name, string Format, string DevicePath, PhysicalRead? Physical = null);

/// <summary>Where a volume starts on its physical disk; compared by value to see that the volume did not move.</summary>
internal sealed record PhysicalRead(string Path, long Sector, int SectorBytes);

/// <summary>The drives that can be scanned, and the others with their reasons ("D: — reason").</summary>
internal sealed record DriveDiscovery(List<DriveVolume> Volumes, IReadOnlyList<string> Skipped);

static class WindowsVolumes {
	const uint DriveRemovable = 2, DriveFixed = 3;
	const uint OpenExisting = 3, ShareAll = 7, FlagBackupSemantics = 0x02000000;
	const uint VolumeGetDiskExtents = 0x00560000, DiskGetDriveGeometry = 0x00070000;

	public static bool IsAdministrator() {
		using var identity = WindowsIdentity.GetCurrent();
		return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
	}

	/// <summary>No names means every fixed or removable drive; names mean exactly those drives.</summary>
	public static DriveDiscovery Discover(string[]? requested = null) {
		var present = GetLogicalDrives();
		var volumes = new List<DriveVolume>();
		var skipped = new List<string>();
		IEnumerable<string> names = requested is { Length: > 0 }
			? requested
			: Enumerable.Range(0, 26).Where(bit => (present & (1u << bit)) != 0).Select(bit => (char)('A' + bit) + ":")
				.Where(name => GetDriveTypeW(name + "\\") is DriveFixed or DriveRemovable);
		foreach (var name in names) {
			var letter = char.ToUpperInvariant(name[0]) - 'A';
			if (letter is < 0 or > 25 || (present & (1u << letter)) == 0) {
				skipped.Add(name + " — " + Language.Tr("DriveMissing"));
				continue;
			}
			var system = new StringBuilder(261);
			if (!GetVolumeInformationW(name + "\\", null, 0, out _, out _, out _, system, system.Capacity)) {
				skipped.Add(name + " — " + Language.Tr("DriveNotReady"));
				continue;
			}
			// The Sleuth Kit's names for the file systems it reads.
			string? format = system.ToString() switch {
				"NTFS" => "ntfs",
				"FAT" or "FAT32" => "fat",
				"exFAT" => "exfat",
				_ => null
			};
			if (format == null) {
				skipped.Add(name + " — " + Language.Tr("DriveUnsupported", system.ToString()));
				continue;
			}
			volumes.Add(new(name, format, @"\\.\" + name));
		}
		return new(volumes, skipped);
	}

	/// <summary>The volume's single extent on its physical disk, in that disk's sectors.</summary>
	public static PhysicalRead GetPhysicalRead(DriveVolume volume) {
		// VOLUME_DISK_EXTENTS with one DISK_EXTENT: the count, then the disk number at 8 and the offset at 16.
		var extents = Control(volume.DevicePath, VolumeGetDiskExtents, 32);
		if (BitConverter.ToInt32(extents, 0) != 1) throw new Win32Exception(234);
		var disk = @"\\.\PhysicalDrive" + BitConverter.ToUInt32(extents, 8);
		// DISK_GEOMETRY: BytesPerSector is its last field, at 20.
		var sectorBytes = BitConverter.ToInt32(Control(disk, DiskGetDriveGeometry, 24), 20);
		return new(disk, BitConverter.ToInt64(extents, 16) / sectorBytes, sectorBytes);
	}

	/// <summary>Holds a folder open, so it cannot be swapped for another between the check and the copy.</summary>
	public static Win32Handle OpenDirectory(string? path) => Open(path!, FlagBackupSemantics);

	/// <summary>Refuses a folder on the source volume; otherwise gives the path to write inside it.</summary>
	public static string ValidateDestination(Win32Handle folder, string devicePath, string fileName) {
		var buffer = new StringBuilder(32768);
		if (GetFinalPathNameByHandleW(folder, buffer, buffer.Capacity, 0) == 0) throw new Win32Exception();
		var path = buffer.ToString();
		// A network folder, a mapped drive too, comes back as \\?\UNC\server\share and is never the source volume.
		if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return Path.Combine(@"\\" + path[8..], fileName);
		if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
		if (!GetVolumePathNameW(path, buffer, buffer.Capacity)) throw new Win32Exception();
		// The source device \\.\C: is mounted at C:\.
		if (string.Equals(VolumeName(buffer.ToString()), VolumeName(devicePath[4..] + "\\"), StringComparison.OrdinalIgnoreCase)) {
			throw new IOException(Language.Tr("ErrorSameDrive"));
		}
		return Path.Combine(path, fileName);
	}

	static string VolumeName(string mountPoint) {
		var name = new StringBuilder(50);
		if (!GetVolumeNameForVolumeMountPointW(mountPoint, name, name.Capacity)) throw new Win32Exception();
		return name.ToString();
	}

	static Win32Handle Open(string path, uint flags) {
		var handle = CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
		if (handle.IsInvalid) throw new Win32Exception();
		return handle;
	}

	static byte[] Control(string device, uint code, int size) {
		using var handle = Open(device, 0);
		var output = new byte[size];
		if (!DeviceIoControl(handle, code, IntPtr.Zero, 0, output, size, out _, IntPtr.Zero)) throw new Win32Exception();
		return output;
	}

	/// <summary>A kernel32 handle, closed with CloseHandle.</summary>
	internal sealed class Win32Handle : SafeHandleZeroOrMinusOneIsInvalid {
		public Win32Handle() : base(true) { }

		protected override bool ReleaseHandle() => CloseHandle(handle);
	}

	[DllImport("kernel32.dll", ExactSpelling = true)]
	static extern uint GetLogicalDrives();

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	static extern uint GetDriveTypeW(string root);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	static extern bool GetVolumeInformationW(string root, StringBuilder? label, int labelSize, out uint serial, out uint maximumComponent, out uint flags, StringBuilder system, int systemSize);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	static extern Win32Handle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

	[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
	static extern bool CloseHandle(IntPtr handle);

	[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
	static extern bool DeviceIoControl(Win32Handle device, uint code, IntPtr input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	static extern int GetFinalPathNameByHandleW(Win32Handle file, StringBuilder path, int size, uint flags);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	static extern bool GetVolumePathNameW(string path, StringBuilder volume, int size);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder name, int size);
}
