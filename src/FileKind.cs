namespace SackRecover;

// Unknown comes first: the type list's index 0 means all types, and Unknown is never excluded.
internal enum FileKind
{
    Unknown,
    Document,
    Image,
    Audio,
    Video,
    Archive
}

internal static class FileKinds
{
    private static readonly Dictionary<string, FileKind> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = FileKind.Document, [".pdf"] = FileKind.Document, [".doc"] = FileKind.Document,
        [".docx"] = FileKind.Document, [".xls"] = FileKind.Document, [".xlsx"] = FileKind.Document,
        [".ppt"] = FileKind.Document, [".pptx"] = FileKind.Document, [".odt"] = FileKind.Document,
        [".ods"] = FileKind.Document, [".rtf"] = FileKind.Document, [".csv"] = FileKind.Document,
        [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".png"] = FileKind.Image,
        [".gif"] = FileKind.Image, [".bmp"] = FileKind.Image, [".tif"] = FileKind.Image,
        [".tiff"] = FileKind.Image, [".webp"] = FileKind.Image, [".heic"] = FileKind.Image,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".flac"] = FileKind.Audio,
        [".aac"] = FileKind.Audio, [".ogg"] = FileKind.Audio, [".wma"] = FileKind.Audio, [".m4a"] = FileKind.Audio,
        [".mp4"] = FileKind.Video, [".avi"] = FileKind.Video, [".mkv"] = FileKind.Video,
        [".mov"] = FileKind.Video, [".wmv"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".zip"] = FileKind.Archive, [".rar"] = FileKind.Archive, [".7z"] = FileKind.Archive,
        [".tar"] = FileKind.Archive, [".gz"] = FileKind.Archive
    };

    public static FileKind Classify(string name)
    {
        // The extension is taken by hand: .NET Framework's Path.GetExtension throws on characters
        // that a deleted file's recorded name may hold.
        int dot = name.LastIndexOf('.');
        return dot >= 0 && Extensions.TryGetValue(name[dot..], out var kind) ? kind : FileKind.Unknown;
    }

    // Unknown as the wanted kind means every kind; the file's own kind must not be excluded.
    public static bool Matches(string name, FileKind kind, ISet<FileKind> excluded)
    {
        var own = Classify(name);
        return (kind == FileKind.Unknown || own == kind) && !excluded.Contains(own);
    }
}
