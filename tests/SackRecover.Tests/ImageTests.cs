/*
 * Scans volume image files and recovers files from them. The checks cover listed paths and sizes,
 * leaving out excluded kinds, refusing a blank image, refusing an existing destination, unique
 * names in a batch, and cleanup after cancellation. Photo rebuilds the expected content of
 * photo.jpg so recovered bytes can be compared directly. Each test gets a fresh temporary folder
 * that Dispose deletes.
 */
using Xunit;

namespace SackRecover.Tests;

public class ImageTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Images are looked up in an images folder under the test assembly's base directory, so they
    /// must be copied there. DriveTests uses the same helper.
    /// </summary>
    internal static string Image(string name) => Path.Combine(AppContext.BaseDirectory, "images", name);

    /// <summary>
    /// Byte i is i*7 truncated to a byte, for 5000 bytes in all. For example, index 40 gives 280,
    /// which is stored as 24.
    /// </summary>
    internal static byte[] Photo => Enumerable.Range(0, 5000).Select(index => (byte)(index * 7)).ToArray();

    /// <summary>
    /// parted.img must yield the same four files as ntfs.img, but every file's Sector is 128
    /// instead of 0.
    /// </summary>
    [Theory]
    [InlineData("ntfs.img", 0)]
    [InlineData("parted.img", 128)]
    public async Task ScanListsDeletedFilesOfTheVolume(string name, long sector)
    {
        using var image = new RecoveryImage(Image(name));
        var files = await image.ScanAsync(CancellationToken.None);
        Assert.Equal(
            ["docs/note.txt 12", "docs/photo.jpg 5000", "docs/report.txt 17", "note.txt 10"],
            files.Select(file => file.OriginalPath + " " + file.Size).OrderBy(line => line, StringComparer.Ordinal));
        Assert.All(files, file => Assert.Equal(sector, file.Sector));
        // Two files are named note.txt, one in docs and one in the root, whose Folder is "".
        // Sorting descending puts "docs" first.
        Assert.Equal(["docs", ""], files.Where(file => file.Name == "note.txt").Select(file => file.Folder).OrderByDescending(folder => folder));
    }

    [Fact]
    public async Task ScanLeavesOutExcludedKinds()
    {
        using var image = new RecoveryImage(Image("ntfs.img"));
        // The second argument is null and the third is the excluded set. .jpg maps to Image, so
        // only photo.jpg is dropped, leaving 3 of the 4 files.
        var files = await image.ScanAsync(CancellationToken.None, null, new HashSet<FileKind> { FileKind.Image });
        Assert.DoesNotContain(files, file => file.Name == "photo.jpg");
        Assert.Equal(3, files.Count);
    }

    [Fact]
    public async Task ImageWithoutNtfsIsRefused()
    {
        var blank = Path.Combine(folder, "blank.img");
        // One mebibyte of zeros (1 << 20 = 1,048,576 bytes). ScanAsync must fail on it with the
        // ErrorNoNtfs text.
        File.WriteAllBytes(blank, new byte[1 << 20]);
        using var image = new RecoveryImage(blank);
        var error = await Assert.ThrowsAsync<IOException>(() => image.ScanAsync(CancellationToken.None));
        Assert.Equal(Language.Tr("ErrorNoNtfs"), error.Message);
    }

    [Fact]
    public async Task RecoversOneFileAndRefusesAnExistingDestination()
    {
        using var image = new RecoveryImage(Image("ntfs.img"));
        var photo = (await image.ScanAsync(CancellationToken.None)).Single(file => file.Name == "photo.jpg");
        var destination = Path.Combine(folder, RecoveryBatch.SuggestedName(photo));
        await RecoveryBatch.RecoverAsync(image, photo, destination, CancellationToken.None);
        Assert.Equal(Photo, File.ReadAllBytes(destination));
        // Recovering again to the same path must throw with the ErrorExists text.
        var error = await Assert.ThrowsAsync<IOException>(() => RecoveryBatch.RecoverAsync(image, photo, destination, CancellationToken.None));
        Assert.Equal(Language.Tr("ErrorExists"), error.Message);
    }

    [Fact]
    public async Task RecoversSeveralFilesWithUniqueNames()
    {
        using var image = new RecoveryImage(Image("ntfs.img"));
        // Ordering by Folder puts the root note ("") before the docs note. The asserts expect the
        // root note to keep note.txt and the second to become note (2).txt.
        var notes = (await image.ScanAsync(CancellationToken.None)).Where(file => file.Name == "note.txt").OrderBy(file => file.Folder).ToArray();
        var result = await RecoveryBatch.RecoverAsync(image, notes, folder, CancellationToken.None);
        Assert.Equal((2, 0, false), (result.Saved, result.Failed, result.Cancelled));
        Assert.Equal("root note\n", File.ReadAllText(Path.Combine(folder, "note.txt")));
        Assert.Equal("second note\n", File.ReadAllText(Path.Combine(folder, "note (2).txt")));
    }

    [Fact]
    public async Task CancelledCopyLeavesNoFileBehind()
    {
        using var image = new RecoveryImage(Image("ntfs.img"));
        var photo = (await image.ScanAsync(CancellationToken.None)).Single(file => file.Name == "photo.jpg");
        using var cancellation = new CancellationTokenSource();
        // The callback cancels at the first reported phase. ThrowsAnyAsync also accepts subclasses
        // of OperationCanceledException. The empty folder afterwards shows that no partial file
        // remains.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RecoveryBatch.RecoverAsync(
            image, photo, Path.Combine(folder, "photo.jpg"), cancellation.Token, _ => cancellation.Cancel()));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
