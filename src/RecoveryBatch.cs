/*
 * Recovers a list of deleted files one by one into a folder and makes a Windows-acceptable file
 * name for each. The batch loop cleans each name with SuggestedName, picks a free path with
 * UniquePath, and then sends the file to the imported image or to its drive. It counts successes
 * and expected failures, and on cancellation it returns a partial result.
 */
using System.ComponentModel;

namespace SackRecover;

/// <summary>Outcome of recovering several files: the counts, and why the rest failed.</summary>
internal sealed record RecoveryBatchResult(int Saved, int Failed, IReadOnlyList<string> Errors, bool Cancelled);

/// <summary>Turns a file's recorded path back into an ordinary, non-conflicting file name.</summary>
internal static class RecoveryBatch
{
    /// <summary>
    /// Failures after the eighth still count in Failed, but their messages are dropped.
    /// </summary>
    private const int MaximumReportedErrors = 8;
    /// <summary>
    /// Caps the whole candidate name at 255 characters, including any copy marker and extension.
    /// </summary>
    private const int MaximumNameLength = 255;

    public static string SuggestedName(DeletedFile file)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(file.Name.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        // A name made only of dots and spaces ends up empty here and falls back to a name built
        // from the file's address.
        cleaned = cleaned.TrimEnd(' ', '.');
        if (cleaned.Length == 0)
        {
            return Language.Tr("RecoveredName", file.Address);
        }

        // Only the part before the first dot is checked. For example, "con.txt" gives "CON" and
        // becomes "_con.txt", and "COM1.log" is caught, but "COM10" is five characters long and
        // passes.
        string device = cleaned.Split('.', 2)[0].TrimEnd(' ').ToUpperInvariant();
        bool reserved = device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
            || (device.Length == 4 && device[..3] is "COM" or "LPT"
                && device[3] is (>= '0' and <= '9') or '\u00B2' or '\u00B3' or '\u00B9');
        return reserved ? "_" + cleaned : cleaned;
    }

    public static Task RecoverAsync(RecoveryImage image, DeletedFile file, string destination,
        CancellationToken cancellation, Action<RecoveryPhase>? progress = null)
    {
        // A file without a drive is read from the imported image; a file with a drive goes through
        // the static drive path, and the image is not used.
        return file.Drive is null
            ? image.RecoverAsync(file, destination, cancellation, progress)
            : RecoveryImage.RecoverFromDriveAsync(file, destination, cancellation, progress);
    }

    /// <summary>
    /// Recovers every file in <paramref name="files"/> into <paramref name="folder"/>, keeping each
    /// file's original name beside the others. A file that cannot be read counts as a failure instead
    /// of stopping the batch.
    /// </summary>
    public static async Task<RecoveryBatchResult> RecoverAsync(RecoveryImage image,
        IReadOnlyList<DeletedFile> files, string folder, CancellationToken cancellation,
        IProgress<(int Index, RecoveryPhase Phase)>? progress = null)
    {
        int saved = 0;
        int failed = 0;
        List<string> errors = [];
        for (int index = 0; index < files.Count; index++)
        {
            DeletedFile file = files[index];
            int position = index + 1;
            try
            {
                // The token is checked before each file so that the remaining files are skipped.
                // The filter below treats a cancellation as a stop only when this token was
                // cancelled.
                cancellation.ThrowIfCancellationRequested();
                string destination = UniquePath(folder, SuggestedName(file));
                await RecoverAsync(image, file, destination, cancellation,
                    phase => progress?.Report((position, phase))).ConfigureAwait(false);
                saved++;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return new RecoveryBatchResult(saved, failed, errors, Cancelled: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or Win32Exception or ArgumentException)
            {
                failed++;
                if (errors.Count < MaximumReportedErrors)
                {
                    errors.Add(file.Name + " — " + exception.Message);
                }
            }
        }
        return new RecoveryBatchResult(saved, failed, errors, Cancelled: false);
    }

    private static string UniquePath(string folder, string name)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        // The first try has no marker, and later tries add " (2)", " (3)" and so on. For example,
        // if "a.txt" exists, the result is "a (2).txt". The stem is shortened so the marker and
        // extension fit; if the extension alone leaves no room, the whole name is cut short and
        // the marker goes at its end.
        for (int copy = 1;; copy++)
        {
            string marker = copy == 1 ? "" : $" ({copy})";
            int limit = MaximumNameLength - marker.Length - extension.Length;
            string candidate = limit > 0
                ? stem[..Math.Min(stem.Length, limit)] + marker + extension
                : name[..Math.Min(name.Length, MaximumNameLength - marker.Length)] + marker;
            string path = Path.Combine(folder, candidate);
            if (!Path.Exists(path))
            {
                return path;
            }
        }
    }
}
