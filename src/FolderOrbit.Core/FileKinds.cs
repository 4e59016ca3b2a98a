namespace FolderOrbit.Core;

/// <summary>
/// File kinds by extension — seven kinds.
/// Order: video, images, audio, documents, archives, apps, developer.
/// </summary>
public enum FileKind { Video, Images, Audio, Documents, Archives, Apps, Developer }

public static class FileKinds
{
    /// <summary>
    /// An extension listed under two kinds would make the ToDictionary below throw at type load.
    /// </summary>
    private static readonly Dictionary<FileKind, string[]> Extensions = new()
    {
        [FileKind.Video] = ["mov", "mp4", "m4v", "mkv", "avi", "wmv", "flv", "webm", "mts", "m2ts", "3gp", "braw", "r3d", "mxf"],
        [FileKind.Images] = ["jpg", "jpeg", "png", "heic", "heif", "gif", "tif", "tiff", "bmp", "webp", "raw", "arw", "cr2", "cr3", "nef", "dng", "orf", "rw2", "raf", "psd", "psb", "ai", "sketch", "fig", "svg", "exr"],
        [FileKind.Audio] = ["mp3", "m4a", "m4b", "aac", "wav", "aiff", "aif", "flac", "alac", "ogg", "opus", "caf", "mid", "midi"],
        [FileKind.Documents] = ["pdf", "doc", "docx", "pages", "key", "numbers", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "md", "csv", "epub", "odt", "ods", "odp", "hwp", "hwpx"],
        [FileKind.Archives] = ["zip", "dmg", "pkg", "mpkg", "tar", "gz", "tgz", "bz2", "xz", "7z", "rar", "iso", "img", "xip", "sparseimage", "sparsebundle", "vmdk", "qcow2", "vdi", "vhd", "vhdx", "ipsw"],
        [FileKind.Apps] = ["exe", "msi", "msix", "appx"],
        [FileKind.Developer] = ["swift", "m", "mm", "h", "c", "cpp", "js", "ts", "tsx", "jsx", "py", "rb", "go", "rs", "java", "kt", "jar", "o", "a", "dylib", "so", "wasm", "pt", "onnx", "safetensors", "ckpt", "gguf", "npy"],
    };

    private static readonly HashSet<string> DeveloperFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".venv", "venv", ".git", ".vs", "DerivedData", "Pods", ".build",
    };

    private static readonly Dictionary<string, FileKind> Index = Extensions
        .SelectMany(kv => kv.Value.Select(e => (Extension: e, Kind: kv.Key)))
        .ToDictionary(x => x.Extension, x => x.Kind, StringComparer.OrdinalIgnoreCase);

    private static string Ext(string name)
    {
        int dot = name.LastIndexOf('.');
        // A leading dot (".gitignore") or no dot gives an empty extension, which is in no list.
        return dot > 0 ? name[(dot + 1)..] : "";
    }

    /// <summary>The node's kind in the chart — null when it falls in the "Other" bin.</summary>
    public static FileKind? Of(FileNode node)
    {
        // Files go only by extension; directories only by the folder names below.
        if (!node.IsDirectory)
            return Index.TryGetValue(Ext(node.Name), out var kind) ? kind : null;
        if (DeveloperFolders.Contains(node.Name))
            return FileKind.Developer;
        // bin/obj count as developer only in a .NET project — the generic name says
        // nothing else about the folder's contents.
        if ((node.Name.Equals("bin", StringComparison.OrdinalIgnoreCase)
             || node.Name.Equals("obj", StringComparison.OrdinalIgnoreCase))
            && node.Parent?.Children.Any(c => c.Name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) == true)
            return FileKind.Developer;
        return null;
    }
}

/// <summary>Search filter — which files the chart shows.</summary>
public sealed record SearchQuery(string Text = "", long MinSize = 0, FileKind? Kind = null)
{
    /// <summary>
    /// Whitespace-only text does not make the query active.
    /// </summary>
    public bool IsActive => !string.IsNullOrWhiteSpace(Text) || MinSize > 0 || Kind != null;
}

/// <summary>
/// Tree search — walks the tree and returns at most limit hits, biggest first.
/// A typed folder hit ends its branch: its contents are not entered.
/// </summary>
public static class TreeSearch
{
    // Culture-independent comparison that ignores case and accents.
    private static readonly System.Globalization.CompareInfo Compare =
        System.Globalization.CultureInfo.InvariantCulture.CompareInfo;

    public static List<FileNode> Run(SearchQuery query, FileNode root, int limit = 300, Func<bool>? isCancelled = null)
    {
        var needle = query.Text.Trim();
        var results = new List<FileNode>();
        // The root itself is never tested, only its descendants.
        var stack = new Stack<FileNode>(root.Children);
        int n = 0;
        while (stack.TryPop(out var node))
        {
            // Cancellation is polled every 4096 nodes and returns an empty list rather than
            // partial results.
            if (++n % 4096 == 0 && isCancelled?.Invoke() == true) return [];
            // A directory below MinSize is skipped with its whole subtree.
            if (node.Size < query.MinSize) continue;
            if (node.IsSynthetic) continue;
            var kind = FileKinds.Of(node);
            bool kindHit = node.IsDirectory && kind != null;
            bool kindMatches = query.Kind == null || kind == query.Kind;
            bool hit;
            if (needle.Length == 0)
                hit = (!node.IsDirectory || kindHit) && kindMatches;
            else
                hit = kindMatches && Compare.IndexOf(node.Name, needle,
                    System.Globalization.CompareOptions.IgnoreCase
                        | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
            if (hit) results.Add(node);
            // Typed folders are not descended into, so their files never appear separately.
            if (node.IsDirectory && !kindHit)
                foreach (var child in node.Children) stack.Push(child);
        }
        // Ranking happens after the full walk, so limit caps the output, not the work.
        return results.OrderByDescending(n => n.Size).Take(limit).ToList();
    }
}
