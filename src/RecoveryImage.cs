using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SackRecover;

sealed class RecoveryImage : IDisposable {
	const int SectorBytes = 512;
	static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "motor", "bin");
	/// <summary>
	/// Decodes tool output in the system ANSI code page, so non-ASCII names match their listing;
	/// UTF-8 is the fallback.
	/// </summary>
	static readonly Encoding EngineEncoding = CodePagesEncodingProvider.Instance.GetEncoding((int)GetACP()) ?? Encoding.UTF8;
	// fls lines of deleted files: NTFS addresses carry the attribute type and id, FAT addresses are a plain number.
	static readonly Regex DeletedNtfs = new(@"^(?:r|-)/r \* ([0-9]+-128-[0-9]+):$");
	static readonly Regex DeletedFat = new(@"^(?:r|-)/r \* ([0-9]+):$");
	static readonly Regex PartitionRow = new(@"^\s*[0-9]+:\s+\S+\s+([0-9]+)\s+[0-9]+\s+[0-9]+\s");
	readonly FileStream source;

	[DllImport("kernel32.dll", EntryPoint = "GetACP", ExactSpelling = true)]
	static extern uint GetACP();

	public string PathOnDisk { get; }

	public RecoveryImage(string path) {
		PathOnDisk = Path.GetFullPath(path);
		// Only ordinary files count as images; device and raw paths are refused.
		if (PathOnDisk.StartsWith(@"\\.\", StringComparison.Ordinal) || PathOnDisk.StartsWith(@"\\?\", StringComparison.Ordinal)) {
			throw new IOException(Language.Tr("ErrorImageFile"));
		}
		source = new FileStream(PathOnDisk, FileMode.Open, FileAccess.Read, FileShare.Read);
	}

	public async Task<IReadOnlyList<DeletedFile>> ScanAsync(CancellationToken cancellation, IProgress<int>? found = null, ISet<FileKind>? excluded = null) {
		cancellation.ThrowIfCancellationRequested();
		var sectors = new SortedSet<long>();
		// An image that starts with NTFS is a single volume; otherwise the partition table gives the start sectors of its NTFS volumes.
		if (IsNtfsAt(0)) {
			sectors.Add(0);
		} else {
			// -a lists allocated partitions only; each row's start sector is used only if an NTFS
			// boot sector is found there.
			var (exit, _) = await RunAsync("mmls", ["-a", "-M", "-i", "raw", "-b", SectorBytes.ToString(), PathOnDisk], async output => {
				string? line;
				while ((line = await output.ReadLineAsync(cancellation).ConfigureAwait(false)) != null) {
					var match = PartitionRow.Match(line);
					if (match.Success && long.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sector) && IsNtfsAt(sector)) {
						sectors.Add(sector);
					}
				}
			}, cancellation).ConfigureAwait(false);
			// An image with no readable table or no NTFS volume cannot be scanned.
			if (exit != 0 || sectors.Count == 0) throw new IOException(Language.Tr("ErrorNoNtfs"));
		}
		var results = new List<DeletedFile>();
		foreach (var sector in sectors) await ListFilesAsync(ImageArguments(sector), sector, volume: null, results, cancellation, found, excluded).ConfigureAwait(false);
		return results;
	}

	/// <summary>Scans every supported volume of a disk. A volume that cannot be listed is skipped and reported instead of aborting the whole disk.</summary>
	internal static async Task<DriveScan> ScanVolumesAsync(IReadOnlyList<DriveVolume> volumes, IProgress<(string Name, int Processed, int Total)>? progress, CancellationToken cancellation, IProgress<int>? found = null, ISet<FileKind>? excluded = null) {
		cancellation.ThrowIfCancellationRequested();
		var results = new List<DeletedFile>();
		var skipped = new List<string>();
		var scanned = 0;
		for (var index = 0; index < volumes.Count; ++index) {
			cancellation.ThrowIfCancellationRequested();
			var volume = volumes[index];
			progress?.Report((volume.Name, index + 1, volumes.Count));
			try {
				var files = new List<DeletedFile>();
				try {
					// previousCount makes the progress total cover all earlier volumes.
					await ListFilesAsync(DriveArguments(volume), 0, volume, files, cancellation, found, excluded, results.Count).ConfigureAwait(false);
				} catch (IOException error) when (volume.Format == "ntfs" && volume.Physical == null && error.Message.Contains("ntfs_open: Error reading boot sector", StringComparison.Ordinal)) {
					// The volume device could not give its boot sector: the volume is read again through the physical disk.
					cancellation.ThrowIfCancellationRequested();
					var displaced = volume with { Physical = WindowsVolumes.GetPhysicalRead(volume) };
					// Entries from the failed pass are dropped, so none is counted twice.
					files.Clear();
					// Sets the shown count back to the files kept before this volume.
					found?.Report(results.Count);
					await ListFilesAsync(DriveArguments(displaced), 0, displaced, files, cancellation, found, excluded, results.Count).ConfigureAwait(false);
				}
				results.AddRange(files);
				scanned++;
			} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
				skipped.Add(volume.Name + " — " + exception.Message);
				found?.Report(results.Count);
			}
		}
		cancellation.ThrowIfCancellationRequested();
		return new(results, scanned, skipped);
	}

	static async Task ListFilesAsync(string[] args, long sector, DriveVolume? volume, List<DeletedFile> results, CancellationToken cancellation, IProgress<int>? found, ISet<FileKind>? excluded, int previousCount = 0) {
		var lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
		EnsureSuccess(await RunAsync("fls", ListingArguments(args), async output => {
			string? line;
			while ((line = await output.ReadLineAsync(cancellation).ConfigureAwait(false)) != null) {
				var file = ReadDeletedFile(line, sector, volume);
				if (file == null) continue;
				if (excluded != null && excluded.Count > 0 && excluded.Contains(FileKinds.Classify(file.Name))) continue;
				results.Add(file);
				// The distinct file count, throttled so thousands of finds do not become thousands of UI updates.
				if (found != null && System.Diagnostics.Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds >= 200) {
					found.Report(previousCount + results.Count);
					lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
				}
			}
		}, cancellation).ConfigureAwait(false), Language.Tr(volume == null ? "ErrorScan" : "ErrorDriveScan"));
		found?.Report(previousCount + results.Count);
	}

	public Task RecoverAsync(DeletedFile file, string destination, CancellationToken cancellation, Action<RecoveryPhase>? progress = null) => CopyFileAsync(file, destination, ImageArguments(file.Sector), cancellation, progress);

	/// <summary>Recovers straight from the live disk, volume-relative: same path, same inode, and the destination is refused if it ever lands on the source drive.</summary>
	internal static async Task RecoverFromDriveAsync(DeletedFile file, string destination, CancellationToken cancellation, Action<RecoveryPhase>? progress = null) {
		cancellation.ThrowIfCancellationRequested();
		destination = Path.GetFullPath(destination);
		using var handle = WindowsVolumes.OpenDirectory(Path.GetDirectoryName(destination));
		var containing = WindowsVolumes.ValidateDestination(handle, file.Drive!.DevicePath, Path.GetFileName(destination));
		await ExtractAsync(file, containing, cancellation, progress).ConfigureAwait(false);
	}

	/// <summary>Copies a volume-relative file to an exact, validated filesystem destination.</summary>
	internal static Task ExtractAsync(DeletedFile file, string destination, CancellationToken cancellation, Action<RecoveryPhase>? progress = null) => CopyFileAsync(file, destination, DriveArguments(file.Drive!), cancellation, progress);

	static async Task CopyFileAsync(DeletedFile file, string destination, string[] args, CancellationToken cancellation, Action<RecoveryPhase>? progress) {
		cancellation.ThrowIfCancellationRequested();
		destination = Path.GetFullPath(destination);
		if (File.Exists(destination)) throw new IOException(Language.Tr("ErrorExists"));
		// The entry can be moved or overwritten between listing and copying, so a drive entry is verified before
		// the copy and, with the copy complete, again afterwards.
		if (file.Drive != null) {
			progress?.Invoke(RecoveryPhase.CheckingEntry);
			await RequireCurrentListingAsync(file, args, cancellation).ConfigureAwait(false);
		}
		var directory = Path.GetDirectoryName(destination);
		// The partial file sits in the destination folder, so the final rename stays on one
		// volume.
		var temporary = Path.Combine(directory!, $".sackrecover-{Guid.NewGuid():N}.partial");
		var leftover = false;
		try {
			progress?.Invoke(RecoveryPhase.Copying);
			var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
			Exception? pending = null;
			async Task Copy(StreamReader input) {
				var buffer = new byte[1 << 16];
				while (true) {
					var read = await input.BaseStream.ReadAsync(buffer, cancellation).ConfigureAwait(false);
					if (read == 0) {
						break;
					}
					// The copy stops at the registered size: a longer stream points at another file.
					if (read > file.Size - output.Position) throw new IOException(Language.Tr("ErrorExtraBytes"));
					await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
				}
			}
			try {
				// Copy to disk as the bytes arrive instead of buffering the whole item in memory; a cancel or a
				// failed exit code leaves only the partial file, which is removed.
				leftover = true;
				// -r asks icat to recover deleted content; bytes go straight to the partial file.
				EnsureSuccess(await RunAsync("icat", ["-r", .. args, file.Address], Copy, cancellation).ConfigureAwait(false), Language.Tr("ErrorRecover"));
				// A stream shorter than the registered size is refused as well.
				if (output.Position != file.Size) throw new IOException(Language.Tr("ErrorIncomplete"));
				await output.FlushAsync(cancellation).ConfigureAwait(false);
			} catch (Exception exception) {
				pending = exception;
			}
			// The stream is closed before a failure is rethrown, so the partial file can be removed.
			await output.DisposeAsync().ConfigureAwait(false);
			// Rethrown with its original stack trace.
			if (pending != null) ExceptionDispatchInfo.Capture(pending).Throw();
			// Verified again, so the entry did not change while it was copied.
			if (file.Drive != null) {
				progress?.Invoke(RecoveryPhase.VerifyingEntry);
				await RequireCurrentListingAsync(file, args, cancellation).ConfigureAwait(false);
			}
			cancellation.ThrowIfCancellationRequested();
			// The partial file only takes the final name once both checks pass; Move fails if the
			// destination appeared in the meantime.
			File.Move(temporary, destination);
			leftover = false;
		} finally {
			if (leftover) File.Delete(temporary);
		}
	}

	/// <summary>Refuses a copy whose listing was saved before the entry moved or was overwritten.</summary>
	static async Task RequireCurrentListingAsync(DeletedFile file, string[] args, CancellationToken cancellation) {
		// A volume that was read through the physical disk must still resolve to the same physical
		// location; otherwise its listing refers to other sectors.
		if (file.Drive is { Physical: { } previous } && WindowsVolumes.GetPhysicalRead(file.Drive) != previous) throw new IOException(Language.Tr("ErrorDriveEntryChanged"));
		// The quicker lookup in the entry's own folder is tried first; the full recursive listing
		// is the fallback and must succeed, or the listing counts as changed.
		if (file.Listing == null
			|| (!await HasDirectoryListingAsync(file, cancellation).ConfigureAwait(false)
				&& !await HasListingAsync(ListingArguments(args), file.Listing, cancellation).ConfigureAwait(false))) {
			throw new IOException(Language.Tr("ErrorDriveEntryChanged"));
		}
	}

	// Looks the entry up in a listing of its own folder only: ifind resolves the folder's inode, fls lists just that
	// directory, and the folder prefix is removed from the expected line.
	internal static async Task<bool> HasDirectoryListingAsync(DeletedFile file, CancellationToken cancellation) {
		// False rather than an exception on any doubt, so the caller falls back to the full
		// listing.
		if (file.Drive == null || file.Listing is not { } listing) return false;
		var disk = DriveArguments(file.Drive);
		string[] args = [];
		if (file.Folder.Length > 0) {
			// Zero here means the listing has no tab, so there is no name field to take the folder
			// prefix from.
			var tab = listing.IndexOf('\t') + 1;
			var folder = file.Folder + "/";
			// A listing whose name does not start with the folder cannot be compared after the
			// prefix is removed.
			if (tab == 0 || !listing.AsSpan(tab).StartsWith(folder, StringComparison.Ordinal) || !File.Exists(Path.Combine(Engine, "ifind.exe"))) return false;
			string? inode = null;
			var (exit, _) = await RunAsync("ifind", ["-n", "/" + file.Folder, .. disk], async output => inode = (await output.ReadToEndAsync(cancellation).ConfigureAwait(false)).Trim(), cancellation).ConfigureAwait(false);
			// The inode must be a plain number; anything else means the folder was not resolved.
			if (exit != 0 || !ulong.TryParse(inode, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _)) return false;
			args = [inode!];
			// fls given a folder inode prints names relative to that folder, so the expected line
			// loses the same prefix; a file at the root keeps its line and lists the root.
			listing = listing.Remove(tab, folder.Length);
		}
		// Not recursive, and a failed exit only yields false; the caller then decides.
		return await HasListingAsync(["-d", "-F", "-p", "-l", "-z", "UTC", .. disk, .. args], listing, cancellation, true).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads fls output until an exact line match; the linked token stops the tool early once it is
	/// found.
	/// </summary>
	static async Task<bool> HasListingAsync(string[] arguments, string expected, CancellationToken cancellation, bool allowFailure = false) {
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		var found = false;
		try {
			var outcome = await RunAsync("fls", arguments, async output => {
				while (await output.ReadLineAsync(stop.Token).ConfigureAwait(false) is { } line)
					if (line == expected) {
						found = true;
						// Cancelling only the linked source kills fls early; the resulting
						// cancellation is swallowed below because a match was found.
						stop.Cancel();
						break;
					}
			}, stop.Token).ConfigureAwait(false);
			if (!allowFailure) EnsureSuccess(outcome, Language.Tr("ErrorDriveScan"));
		} catch (OperationCanceledException) when (found && !cancellation.IsCancellationRequested) { }
		cancellation.ThrowIfCancellationRequested();
		return found;
	}

	/// <summary>
	/// False on a short read or a sector past the end.
	/// </summary>
	bool IsNtfsAt(long sector) {
		// The sector must lie wholly inside the image: with 2048 bytes the last valid sector is
		// (2048-512)/512 = 3.
		if (source.Length < SectorBytes || sector < 0 || sector > (source.Length - SectorBytes) / SectorBytes) return false;
		Span<byte> boot = stackalloc byte[SectorBytes];
		// Needs the NTFS OEM id at offset 3 and the 0x55 0xAA boot signature at the end of the
		// sector.
		return RandomAccess.Read(source.SafeFileHandle, boot, sector * SectorBytes) == boot.Length && boot.Slice(3, 8).SequenceEqual("NTFS    "u8) && boot[510] == 0x55 && boot[511] == 0xAA;
	}

	static DeletedFile? ReadDeletedFile(string line, long sector, DriveVolume? volume) {
		var fields = line.Split('\t');
		if (fields.Length != 9) return null;
		// Only deleted regular files match; a name with ':' is an alternate data stream and is
		// skipped. Field 6 is the size.
		var match = (volume?.Format ?? "ntfs") == "ntfs" ? DeletedNtfs.Match(fields[0]) : DeletedFat.Match(fields[0]);
		if (!match.Success || fields[1].Length == 0 || fields[1].Contains(':') || !long.TryParse(fields[6], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var size)) return null;
		// Only drive entries keep their raw line, to be compared later.
		return new(sector, match.Groups[1].Value, fields[1], size, volume, volume == null ? null : line);
	}

	string[] ImageArguments(long sector) => ["-f", "ntfs", "-i", "raw", "-b", SectorBytes.ToString(), "-o", sector.ToString(System.Globalization.CultureInfo.InvariantCulture), PathOnDisk];

	/// <summary>TSK arguments for a volume: its own device, or the physical disk at the volume's offset.</summary>
	static string[] DriveArguments(DriveVolume volume) {
		// Without a physical location the volume device is read directly, at offset zero.
		if (volume.Physical is not { } physical) return ["-f", volume.Format, "-i", "raw", volume.DevicePath];
		return ["-f", volume.Format, "-i", "raw", "-b", physical.SectorBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), "-o", physical.Sector.ToString(System.Globalization.CultureInfo.InvariantCulture), physical.Path];
	}

	static string[] ListingArguments(string[] args) {
		var arguments = new List<string> { "-d", "-r", "-F", "-p", "-l", "-z", "UTC" };
		arguments.AddRange(args);
		return arguments.ToArray();
	}

	static async Task<(int ExitCode, string Error)> RunAsync(string tool, string[] args, Func<StreamReader, Task> consume, CancellationToken cancellation) {
		cancellation.ThrowIfCancellationRequested();
		var path = Path.Combine(Engine, tool + ".exe");
		if (!File.Exists(path)) {
			throw new IOException(Language.Tr("ErrorEngineMissing"));
		}
		var info = new System.Diagnostics.ProcessStartInfo(path) {
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = EngineEncoding,
			StandardErrorEncoding = EngineEncoding,
			WorkingDirectory = Engine
		};
		foreach (var argument in args) info.ArgumentList.Add(argument);
		using var process = System.Diagnostics.Process.Start(info) ?? throw new IOException(Language.Tr("ErrorEngineStart"));
		// A cancel kills the tool, which ends the read in consume.
		using var registration = cancellation.Register(() => Stop(process));
		// stderr is drained in parallel so a full error pipe cannot stall the tool.
		var errorTask = process.StandardError.ReadToEndAsync();
		try {
			await consume(process.StandardOutput).ConfigureAwait(false);
			await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
			cancellation.ThrowIfCancellationRequested();
			return (process.ExitCode, (await errorTask.ConfigureAwait(false)).Trim());
		} finally {
			// Always kills and waits, so no tool outlives a failed or cancelled read.
			Stop(process);
			await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
			await errorTask.ConfigureAwait(false);
		}
	}

	static void Stop(System.Diagnostics.Process process) {
		try {
			if (!process.HasExited) {
				process.Kill();
			}
		} catch (InvalidOperationException) {
			// The process exited between the check and the kill.
		} catch (System.ComponentModel.Win32Exception) when (process.HasExited) {
			// The process exited while it was being killed.
		}
	}

	static void EnsureSuccess((int ExitCode, string Error) result, string message) {
		// The tool's error text is appended when there is one.
		if (result.ExitCode != 0) throw new IOException(result.Error.Length == 0 ? message : message + ".\n" + result.Error);
	}

	public void Dispose() => source.Dispose();
}
