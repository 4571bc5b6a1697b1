/*
 * Tests three things: parsing of startup scan requests from the command line, the extension-based
 * type filter, and the installer check used by updates. ParseStartupScan returns a drive list and
 * an excluded set, and any malformed command line gives null drives with an empty set. Matches and
 * VerifyInstallerAsync are called directly with small inputs.
 */
using Xunit;

// Language.Current is shared by every test and the window tests change it, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SackRecover.Tests;

public class StartupTests
{
    [Fact]
    public void ParsesScanRequestsWithExclusions()
    {
        // --scan-all gives an empty drive list rather than null, which Discover treats as every
        // drive.
        Assert.Equal([], Program.ParseStartupScan(["--scan-all"]).Drives);
        var (drives, excluded) = Program.ParseStartupScan(["--scan-drives", "d:", "D:", "c:", "--exclude-types", "Video,Image,Image"]);
        // Drive names are upper-cased, and d: and D: collapse to a single D:.
        Assert.Equal(["D:", "C:"], drives);
        Assert.Equal([FileKind.Image, FileKind.Video], excluded);
    }

    /// <summary>
    /// The rejected cases, in order: no letter after --scan-drives, "cd" is not a drive name, a
    /// drive follows --scan-all, exclusions come with no scan, a drive follows the exclusions,
    /// Unknown cannot be excluded, and Pictures is not a kind.
    /// </summary>
    [Theory]
    [InlineData("--scan-drives")]
    [InlineData("--scan-drives", "cd")]
    [InlineData("--scan-all", "c:")]
    [InlineData("--exclude-types", "Image")]
    [InlineData("--scan-all", "--exclude-types", "Image", "c:")]
    [InlineData("--scan-all", "--exclude-types", "Unknown")]
    [InlineData("--scan-all", "--exclude-types", "Image,Pictures")]
    public void RejectsMalformedCommandLines(params string[] args)
    {
        Assert.Equal((null, []), Program.ParseStartupScan(args));
    }

    [Fact]
    public void TypeFilterMatchesKindAndExclusions()
    {
        var none = new HashSet<FileKind>();
        // The extension table ignores case, and Unknown as the wanted kind accepts every kind.
        Assert.True(FileKinds.Matches("notes.TXT", FileKind.Unknown, none));
        Assert.True(FileKinds.Matches("photo.jpeg", FileKind.Image, none));
        Assert.False(FileKinds.Matches("photo.jpeg", FileKind.Document, none));
        // .mp3 maps to Audio, so excluding Audio rejects the file.
        Assert.False(FileKinds.Matches("song.mp3", FileKind.Unknown, new HashSet<FileKind> { FileKind.Audio }));
        // With no dot the name classifies as Unknown, which is not in the excluded set, so the
        // quote character does not stop the match.
        Assert.True(FileKinds.Matches("odd\"name", FileKind.Unknown, new HashSet<FileKind> { FileKind.Audio }));
    }

    [Fact]
    public async Task InstallerCheckRefusesWrongLengthOrHash()
    {
        byte[] installer = [1, 2, 3, 4];
        byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(installer);
        // The release records the installer's length, 4, and its SHA-256 hash.
        var release = new UpdateRelease(new Version(1, 2, 3), installer.Length, hash, []);
        await AppUpdates.VerifyInstallerAsync(new MemoryStream(installer), release, CancellationToken.None);
        // Three bytes fail the length check. [1, 2, 3, 5] has the right length but a different
        // hash.
        await Assert.ThrowsAsync<IOException>(() => AppUpdates.VerifyInstallerAsync(new MemoryStream([1, 2, 3]), release, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => AppUpdates.VerifyInstallerAsync(new MemoryStream([1, 2, 3, 5]), release, CancellationToken.None));
    }
}
