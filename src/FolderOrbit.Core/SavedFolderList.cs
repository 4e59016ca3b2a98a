namespace FolderOrbit.Core;

/// <summary>
/// The rules behind the compare panel's saved-folder list.
///
/// Paths are normalised before any comparison, and every comparison is a case-insensitive
/// string comparison, because Windows' file system is too: the same folder reached through
/// different spellings must behave as one entry.
/// </summary>
public static class SavedFolderList
{
    public static List<string> Adding(IEnumerable<string> paths, IEnumerable<string> list)
    {
        // Existing entries are normalised too, so an old spelling already in the list still blocks
        // its duplicate.
        var result = list.Select(Normalized).ToList();
        foreach (var p in paths.Select(Normalized))
            if (!result.Contains(p, StringComparer.OrdinalIgnoreCase)) result.Add(p);
        return result;
    }

    public static List<string> Removing(string path, IEnumerable<string> list)
    {
        var target = Normalized(path);
        // Every entry that normalises to the target is removed, not only the first.
        return list.Where(p => !string.Equals(Normalized(p), target, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static string Normalized(string path)
    {
        // Full path with trailing separators removed: "C:\Users\x\" and "C:\Users\x"
        // must dedupe rather than just look similar enough to slip past.
        var full = Path.GetFullPath(path);
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        // Falls back to the untrimmed path if trimming ever leaves nothing, so the result is never
        // empty.
        return trimmed.Length > 0 ? trimmed : full;
    }
}
