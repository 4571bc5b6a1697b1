using System.Globalization;

namespace SackRecover;

/// <summary>One deleted file found on a drive or in an imported image.</summary>
internal sealed record DeletedFile(
    long Sector, string Address, string OriginalPath, long Size,
    DriveVolume? Drive = null, string? Listing = null)
{
    /// <summary>
    /// The name is the part after the last '/', or the whole path when it holds no '/'.
    /// </summary>
    public string Name => OriginalPath[(OriginalPath.LastIndexOf('/') + 1)..];

    /// <summary>
    /// When there is no '/', LastIndexOf gives -1, which is clamped to 0, so Folder is empty.
    /// </summary>
    public string Folder => OriginalPath[..Math.Max(0, OriginalPath.LastIndexOf('/'))];

    /// <summary>Where the file was listed from: its drive, or a sector of an imported image.</summary>
    public string Origin => Drive?.Name ?? Sector.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Result of scanning drives for deleted files.</summary>
internal sealed record DriveScan(IReadOnlyList<DeletedFile> Files, int Scanned, IReadOnlyList<string> Skipped);
