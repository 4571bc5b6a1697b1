/*
 * Reads the command line into an optional list of drives to scan and a set of file kinds to leave
 * out, then runs the main window with them. Any argument shape it does not accept gives no drives
 * and no exclusions.
 */
namespace SackRecover;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var (drives, excludedKinds) = ParseStartupScan(args);
        // The named mutex is created without taking ownership and stays open until Application.Run
        // returns and Main leaves its scope.
        using var instance = new Mutex(false, @"Local\SackRecover-Runtime");
        Application.Run(new MainWindow(drives, excludedKinds));
    }

    internal static (string[]? Drives, FileKind[] ExcludedKinds) ParseStartupScan(string[] args)
    {
        int index = Array.IndexOf(args, "--exclude-types");
        if (index < 0)
        {
            return (ParseStartupDrives(args), []);
        }
        // "--exclude-types" must follow at least one drive argument and be second to last, so
        // exactly one comma-separated list of kind names comes after it.
        string[]? drives = index == 0 || index != args.Length - 2
            ? null
            : ParseStartupDrives(args[..index]);
        if (drives is null)
        {
            return (null, []);
        }

        HashSet<string> names = args[^1].Split(',').ToHashSet(StringComparer.Ordinal);
        FileKind[] excluded = Enum.GetValues<FileKind>()
            .Where(kind => kind != FileKind.Unknown && names.Contains(kind.ToString()))
            .ToArray();
        // Each name must exactly match, case-sensitively, a FileKind other than Unknown, so a typo
        // or an empty entry from a stray comma rejects the whole command line.
        return excluded.Length == names.Count
            ? (drives, excluded)
            : (null, []);
    }

    internal static string[]? ParseStartupDrives(string[] args)
    {
        // "--scan-all" alone gives an empty array, which stays distinct from the null returned for
        // any other unaccepted shape.
        if (args is [var mode] && mode == "--scan-all")
        {
            return [];
        }
        if (args is not [var option, .. var names] || option != "--scan-drives" || names.Length == 0)
        {
            return null;
        }
        // Only bare drive letters such as "d:" pass; "d:\" or "dd:" is rejected, and the letters
        // are upper-cased and de-duplicated.
        if (!names.All(name => name.Length == 2 && char.IsAsciiLetter(name[0]) && name[1] == ':'))
        {
            return null;
        }
        return names.Select(name => name.ToUpperInvariant()).Distinct().ToArray();
    }
}
