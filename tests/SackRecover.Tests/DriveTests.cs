/*
 * Runs drive discovery, drive scanning and drive recovery against the D: and E: set up in the
 * constructor. Each test writes into its own temporary folder, which Dispose deletes. Discover([])
 * gets an empty array. It counts as no names because Discover only uses the requested list when it
 * has at least one entry.
 */
using Xunit;

namespace SackRecover.Tests;

public class DriveTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each test instance a folder name that no other run shares.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public DriveTests()
    {
        // The drive stand-in backs D: and E: with these volume images.
        Environment.SetEnvironmentVariable("STANDIN_DRIVES", $"D:={ImageTests.Image("ntfs.img")};E:={ImageTests.Image("fat.img")}");
    }

    [Fact]
    public void DiscoversDrivesAndSkipsAMissingOne()
    {
        // Discover walks the present letters from A to Z, so D: comes before E:. Each device path
        // is \\.\ followed by the name.
        Assert.Equal(["D: ntfs \\\\.\\D:", "E: fat \\\\.\\E:"],
            WindowsVolumes.Discover([]).Volumes.Select(volume => $"{volume.Name} {volume.Format} {volume.DevicePath}"));
        // Q: is not a present letter. Discover adds it to Skipped with the DriveMissing text after
        // " — " instead of throwing, and E: is still listed.
        var named = WindowsVolumes.Discover(["E:", "Q:"]);
        Assert.Equal("E:", Assert.Single(named.Volumes).Name);
        Assert.Equal(["Q: — " + Language.Tr("DriveMissing")], named.Skipped);
    }

    [Fact]
    public async Task ScansNtfsAndFatDrives()
    {
        var scan = await RecoveryImage.ScanVolumesAsync(WindowsVolumes.Discover([]).Volumes, null, CancellationToken.None);
        Assert.Equal((2, 0), (scan.Scanned, scan.Skipped.Count));
        // The lines are sorted ordinally because the scan's order is not asserted. _raft.txt is
        // the file recovered as draft.txt below.
        Assert.Equal(
            ["D: docs/note.txt", "D: docs/photo.jpg", "D: docs/report.txt", "D: note.txt", "E: _emo.txt", "E: docs/_raft.txt"],
            scan.Files.Select(file => file.Origin + " " + file.OriginalPath).OrderBy(line => line, StringComparer.Ordinal));
    }

    [Fact]
    public async Task RecoversFromADriveOnlyWhileItsListingHolds()
    {
        var files = (await RecoveryImage.ScanVolumesAsync(WindowsVolumes.Discover([]).Volumes, null, CancellationToken.None)).Files;
        var photo = files.Single(file => file.Name == "photo.jpg");
        var phases = new List<RecoveryPhase>();
        // The image argument is null! because the photo comes from a drive scan, and the asserts
        // expect recovery to succeed without an image. phases.Add records each reported phase.
        await RecoveryBatch.RecoverAsync(null!, photo, Path.Combine(folder, "photo.jpg"), CancellationToken.None, phases.Add);
        Assert.Equal(ImageTests.Photo, File.ReadAllBytes(Path.Combine(folder, "photo.jpg")));
        Assert.Equal([RecoveryPhase.CheckingEntry, RecoveryPhase.Copying, RecoveryPhase.VerifyingEntry], phases);

        var draft = files.Single(file => file.Name == "_raft.txt");
        await RecoveryBatch.RecoverAsync(null!, draft, Path.Combine(folder, "draft.txt"), CancellationToken.None);
        Assert.Equal("draft text\n", File.ReadAllText(Path.Combine(folder, "draft.txt")));

        // Replacing the 5000 in the recorded Listing with 4999 makes the record disagree with what
        // the drive holds. Recovery must then refuse and write nothing.
        var moved = photo with { Listing = photo.Listing!.Replace("5000", "4999") };
        var error = await Assert.ThrowsAsync<IOException>(() => RecoveryBatch.RecoverAsync(null!, moved, Path.Combine(folder, "moved.jpg"), CancellationToken.None));
        Assert.Equal(Language.Tr("ErrorDriveEntryChanged"), error.Message);
        Assert.False(File.Exists(Path.Combine(folder, "moved.jpg")));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
