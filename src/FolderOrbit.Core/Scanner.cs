using System.Diagnostics;
using System.Security;

namespace FolderOrbit.Core;

/// <summary>What a running scan has counted so far.</summary>
public readonly record struct ScanProgress(
    long BytesScanned, long FilesScanned, long DirectoriesScanned, long ErrorCount, string? CurrentPath);

/// <summary>
/// Builds the FileNode tree of a folder or volume from disk. Links and junctions are listed but
/// not followed, so nothing is counted twice; folders that cannot be listed are marked
/// unreadable and counted as errors.
/// </summary>
public static class Scanner
{
    /// <summary>The synthetic child's name; the app shows it under the "HiddenSpace" label.</summary>
    public const string HiddenName = "HiddenSpace";

    // Hidden and system files take space too, so no attribute is skipped.
    private static readonly EnumerationOptions Options = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
    };

    /// <param name="usedBytes">For a volume, the space the file system reports used; what the
    /// walk could not see of it becomes one synthetic Hidden child of the root.</param>
    /// <exception cref="OperationCanceledException">When <paramref name="cancel"/> fires.</exception>
    public static (FileNode Root, long ErrorCount) Scan(string path, long? usedBytes = null,
        IProgress<ScanProgress>? progress = null, CancellationToken cancel = default)
    {
        string name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path));
        var root = new FileNode(name.Length > 0 ? name : path, NodeKind.Directory, 0, 0, path);
        // Folders in the order they were listed: every folder comes after its parent, so the
        // reverse order sums each subtree before the folder that holds it.
        var folders = new List<FileNode>();
        var pending = new Stack<(FileNode Node, string FullPath)>();
        pending.Push((root, path));
        long bytes = 0, files = 0, errors = 0;
        var clock = Stopwatch.StartNew();
        while (pending.TryPop(out var entry))
        {
            cancel.ThrowIfCancellationRequested();
            var (dir, full) = entry;
            folders.Add(dir);
            try
            {
                foreach (var info in new DirectoryInfo(full).EnumerateFileSystemInfos("*", Options))
                {
                    if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        dir.AddChild(new FileNode(info.Name, NodeKind.Symlink, 0, 0));
                    else if (info is FileInfo file)
                    {
                        dir.AddChild(new FileNode(info.Name, NodeKind.File, file.Length, 1));
                        bytes += file.Length;
                        files++;
                    }
                    else
                    {
                        var child = new FileNode(info.Name, NodeKind.Directory, 0, 0);
                        dir.AddChild(child);
                        pending.Push((child, info.FullName));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                dir.IsUnreadable = true;
                errors++;
            }
            if (clock.ElapsedMilliseconds >= 100)
            {
                progress?.Report(new(bytes, files, folders.Count, errors, full));
                clock.Restart();
            }
        }

        for (int i = folders.Count - 1; i >= 0; i--)
        {
            var dir = folders[i];
            dir.Size = dir.Children.Sum(c => c.Size);
            dir.ItemCount = dir.Children.Sum(c => c.ItemCount);
            dir.SortChildren();
        }
        if (usedBytes is { } used && used > root.Size)
        {
            root.AddChild(new FileNode(HiddenName, NodeKind.Hidden, used - root.Size, 0));
            root.Size = used;
            root.SortChildren();
        }
        progress?.Report(new(bytes, files, folders.Count, errors, null));
        return (root, errors);
    }
}
