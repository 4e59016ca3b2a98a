namespace FolderOrbit.Core;

/// <summary>
/// One category of cleanup: the items that belong together, and the space deleting them
/// would return.
/// </summary>
public sealed class CleanupCategory
{
    internal CleanupCategory(CleanupKind kind, IEnumerable<FileNode> items)
    {
        Kind = kind;
        // Sorting here, once, is what lets every consumer show the biggest item first without
        // re-sorting.
        Items = items.OrderByDescending(n => n.Size).ToList();
        // An empty item list gives zero, which is how Suggestions spots and drops empty
        // categories.
        TotalSize = Items.Sum(n => n.Size);
    }

    /// <summary>The category, for picking an icon and a label.</summary>
    public CleanupKind Kind { get; }

    /// <summary>The folders and files that make this up, biggest first.</summary>
    public IReadOnlyList<FileNode> Items { get; }

    /// <summary>What deleting every one of them frees — the figure to lead with.</summary>
    public long TotalSize { get; }
}

/// <summary>
/// Knows which folders in a scan are safe to delete.
/// </summary>
/// <remarks>
/// Everything here is matched by exact, case-insensitive name, or by the exact folder
/// sequence where the name alone is ambiguous. Folders like "bin" or "obj", which mean
/// nothing without a project file beside them, only count when that project file is there.
/// </remarks>
public static class CleanupAdvisor
{
    /// <summary>
    /// Items below a megabyte are left out by default. Package managers scatter thousands of
    /// tiny folders, and listing them all would bury the handful that are actually worth
    /// opening.
    /// </summary>
    public const long DefaultMinimumSize = 1_000_000;

    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    // The Windows installation is protected, and ProgramData is where installed software
    // keeps its data. Descending into either only finds noise, so they are never entered.
    private static readonly HashSet<string> SystemRoots = new(Ci)
    {
        "Windows", "Windows.old", "Program Files", "Program Files (x86)", "ProgramData",
        "System Volume Information", "Recovery", "PerfLogs"
    };

    // Profiles that are present on every Windows machine but belong to nobody in particular.
    private static readonly HashSet<string> ExcludedProfiles = new(Ci) { "Public", "Default", "Default User", "All Users" };

    // Caches that live directly in a profile folder, addressed by their path relative to it.
    // These are matched wherever the scan starts, so scanning the whole drive finds them in
    // every profile rather than only the one that happens to be under a known user root.
    private static readonly string[] HomeCaches =
    [
        "AppData/Local/npm-cache",
        "AppData/Roaming/npm-cache",
        "AppData/Local/pip/Cache",
        ".nuget/packages",
        ".gradle/caches",
        ".cargo/registry",
    ];

    // Browser caches put one folder per profile between themselves and the profile, so the
    // names to remove are found under a wildcard rather than listed one by one.
    private static readonly string[] BrowserCachePatterns =
    [
        "AppData/Local/Google/Chrome/User Data/*/Cache",
        "AppData/Local/Google/Chrome/User Data/*/Code Cache",
        "AppData/Local/Microsoft/Edge/User Data/*/Cache",
        "AppData/Local/Microsoft/Edge/User Data/*/Code Cache",
        "AppData/Local/Mozilla/Firefox/Profiles/*/cache2",
    ];

    // Everything else in AppData is application state — settings, session data, saved
    // passwords. Below each of these folders the walk only enters the children listed
    // beside it; "*" lets in any one folder, such as a browser profile. The parents are
    // specified by their exact place in AppData, because names like "Cache", "Google" or
    // "Firefox" mean something different everywhere else.
    private static readonly (string Parent, HashSet<string> Allowed)[] Restricted =
    [
        ("AppData", new(Ci) { "Local", "Roaming" }),
        ("AppData/Local", new(Ci) { "Temp", "CrashDumps", "Google", "Microsoft", "Mozilla", "npm-cache", "pip" }),
        ("AppData/Roaming", new(Ci) { "npm-cache" }),
        ("AppData/Local/pip", new(Ci) { "Cache" }),

        ("AppData/Local/Google", new(Ci) { "Chrome" }),
        ("AppData/Local/Google/Chrome", new(Ci) { "User Data" }),
        ("AppData/Local/Google/Chrome/User Data", new(Ci) { "*" }),
        ("AppData/Local/Google/Chrome/User Data/*", new(Ci) { "Cache", "Code Cache" }),

        ("AppData/Local/Microsoft", new(Ci) { "Edge", "Windows" }),
        ("AppData/Local/Microsoft/Windows", new(Ci) { "INetCache" }),
        ("AppData/Local/Microsoft/Edge", new(Ci) { "User Data" }),
        ("AppData/Local/Microsoft/Edge/User Data", new(Ci) { "*" }),
        ("AppData/Local/Microsoft/Edge/User Data/*", new(Ci) { "Cache", "Code Cache" }),

        ("AppData/Local/Mozilla", new(Ci) { "Firefox" }),
        ("AppData/Local/Mozilla/Firefox", new(Ci) { "Profiles" }),
        ("AppData/Local/Mozilla/Firefox/Profiles", new(Ci) { "*" }),
        ("AppData/Local/Mozilla/Firefox/Profiles/*", new(Ci) { "cache2" }),
    ];

    // Names that only a build tool creates, so they count as build output on their own.
    private static readonly HashSet<string> BuildOutputNames = new(Ci)
    {
        ".next", ".nuxt", ".turbo", ".parcel-cache", ".svelte-kit"
    };

    private static readonly HashSet<string> InstallerExtensions = new(Ci) { ".exe", ".msi", ".iso", ".zip" };

    // "bin" and "obj" count as build output only beside one of these project files.
    private static readonly string[] DotNetProjects = [".csproj", ".fsproj", ".vbproj"];

    /// <summary>
    /// The folders worth offering to delete, within a scan of <paramref name="root"/>, grouped
    /// by category, biggest category first.
    /// </summary>
    /// <remarks>
    /// The walk never descends into a suggestion, so nothing is counted twice.
    /// </remarks>
    public static List<CleanupCategory> Suggestions(FileNode root, long minimumSize = DefaultMinimumSize)
    {
        var found = new Dictionary<CleanupKind, List<FileNode>>();
        void Add(CleanupKind kind, FileNode node)
        {
            // Synthetic nodes are skipped because they stand for no folder or file on disk that
            // could be deleted.
            if (node.Size < minimumSize || node.IsSynthetic) return;
            // A category's list is created on its first qualifying item, so a kind with nothing
            // big enough never appears in the result.
            if (!found.TryGetValue(kind, out var list)) found[kind] = list = [];
            list.Add(node);
        }
        // Walking a folder's children takes their sizes from the scan rather than
        // re-measuring them.
        void AddChildren(CleanupKind kind, FileNode dir)
        {
            foreach (var node in dir.Children)
            {
                // Only real directories and files are offered; other node kinds inside Temp or
                // CrashDumps are passed over.
                if (node.Kind is NodeKind.Directory or NodeKind.File) Add(kind, node);
            }
        }

        // An explicit stack rather than recursion keeps a deep folder tree from exhausting the
        // call stack.
        var pending = new Stack<FileNode>();
        pending.Push(root);
        while (pending.TryPop(out var dir))
        {
            // Installers in Downloads are offered file by file; everything else there
            // stays untouched.
            var rel = HomeRelative(dir.Path)?.Rel;
            // Only the profile's own Downloads matches, since rel is relative to the profile; a
            // "Downloads" folder deeper down has a longer rel.
            if (rel is not null && rel.Equals("Downloads", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var child in dir.Children)
                {
                    // Installers are checked by extension alone, so "setup.EXE" and "setup.exe"
                    // both count.
                    if (child.Kind == NodeKind.File && InstallerExtensions.Contains(Path.GetExtension(child.Name)))
                        Add(CleanupKind.Installers, child);
                }
            }

            // At the root of a drive, system folders and "$" folders are never entered.
            bool atDriveRoot = dir.Path.Length <= 3;

            // This loop runs for Downloads too, so folders inside Downloads are still walked for
            // node_modules and the like.
            foreach (var child in dir.Children)
            {
                if (!child.IsDirectory) continue;
                // Only the drive root is filtered; a folder called "Windows" deeper in the tree is
                // walked as normal.
                if (atDriveRoot && (SystemRoots.Contains(child.Name) || child.Name.StartsWith('$'))) continue;

                // Composed along the walk rather than recomputed from the full path per node.
                string? childRel = rel is not null
                    ? (rel.Length == 0 ? child.Name : rel + "/" + child.Name)
                    : HomeRelative(child.Path)?.Rel;

                // A folder taken as a suggestion is never pushed, which is what stops its contents
                // from being counted again.
                if (!Classify(child, childRel, dir, Add, AddChildren) && !ShouldSkip(child, childRel, rel))
                    pending.Push(child);
            }
        }

        // Categories with nothing in them are dropped here rather than at the call site, so
        // the UI can simply say how many groups there are to delete.
        return found.Select(kv => new CleanupCategory(kv.Key, kv.Value))
                    .Where(c => c.Items.Count > 0)
                    .OrderByDescending(c => c.TotalSize)
                    .ToList();
    }

    // The parent is passed in because the project files that prove a folder is build
    // output sit beside it.
    private static bool Classify(FileNode dir, string? rel, FileNode parent,
        Action<CleanupKind, FileNode> add, Action<CleanupKind, FileNode> addChildren)
    {
        if (rel is not null)
        {
            // Temp and CrashDumps are offered child by child, so the folders themselves are never
            // suggested for deletion.
            if (Ci.Equals(rel, "AppData/Local/Temp")) { addChildren(CleanupKind.TempFiles, dir); return true; }
            if (Ci.Equals(rel, "AppData/Local/CrashDumps")) { addChildren(CleanupKind.CrashDumps, dir); return true; }

            // INetCache is the documented cache for both Edge and Internet Explorer.
            if (Ci.Equals(rel, "AppData/Local/Microsoft/Windows/INetCache")) { addChildren(CleanupKind.BrowserCaches, dir); return true; }
            // HomeCaches entries are compared to the whole relative path, so ".nuget/packages"
            // matches only directly under a profile.
            if (HomeCaches.Contains(rel, Ci)) { add(CleanupKind.PackageCaches, dir); return true; }
            if (BrowserCachePatterns.Any(p => Matches(p, rel))) { add(CleanupKind.BrowserCaches, dir); return true; }

            // The name-based rules below do not apply inside AppData.
            if (rel.StartsWith("AppData/", StringComparison.OrdinalIgnoreCase)) return false;
        }

        // Outside the profile caches, folders are recognised by name, and the ambiguous
        // names need evidence beside or inside them.
        CleanupKind? kind = dir.Name switch
        {
            var n when Ci.Equals(n, "node_modules") => CleanupKind.NodeModules,
            var n when Ci.Equals(n, ".venv") => CleanupKind.PythonEnvironments,
            // "env" is thousands of unrelated folders; a virtual environment has a pyvenv.cfg.
            var n when (Ci.Equals(n, "venv") || Ci.Equals(n, "env"))
                && dir.Children.Any(c => Ci.Equals(c.Name, "pyvenv.cfg")) => CleanupKind.PythonEnvironments,

            // Nothing but a build tool creates these names; the rest need a neighbour.
            var n when BuildOutputNames.Contains(n) => CleanupKind.BuildOutputs,
            var n when Ci.Equals(n, "target")
                && ParentHasFile(d => Ci.Equals(d, "Cargo.toml")) => CleanupKind.BuildOutputs,
            var n when (Ci.Equals(n, "bin") || Ci.Equals(n, "obj"))
                && ParentHasFile(d => DotNetProjects.Any(e => d.EndsWith(e, StringComparison.OrdinalIgnoreCase))) => CleanupKind.BuildOutputs,
            var n when Ci.Equals(n, "build")
                && ParentHasFile(d => Ci.Equals(d, "build.gradle") || Ci.Equals(d, "build.gradle.kts")) => CleanupKind.BuildOutputs,

            _ => null,
        };

        // Returning false lets the caller decide through ShouldSkip whether to walk into the
        // folder.
        if (kind is null) return false;
        add(kind.Value, dir);
        return true;

        // Only files beside the folder count as evidence; a sibling directory named "Cargo.toml"
        // does not.
        bool ParentHasFile(Func<string, bool> match) =>
            parent.Children.Any(c => !c.IsDirectory && match(c.Name));
    }

    // Whether to keep out of a folder the suggestions did not take: hidden folders, unless
    // they lead to a profile cache, and anything in AppData outside the allowed paths.
    private static bool ShouldSkip(FileNode dir, string? rel, string? parentRel)
    {
        // A hidden folder that holds one of the profile caches (~/.nuget, ~/.gradle,
        // ~/.cargo) has to be walked to reach it.
        if (dir.Name.StartsWith('.'))
            if (rel is null || !HomeCaches.Any(c => c.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)))
                return true;

        // Only the first Restricted entry whose pattern matches decides; for example parent
        // "AppData/Local/Google/Chrome/User Data/Default" matches the "*" entry and allows only
        // "Cache" and "Code Cache".
        if (parentRel is not null)
            foreach (var (pattern, allowed) in Restricted)
                if (Matches(pattern, parentRel))
                    return !allowed.Contains("*") && !allowed.Contains(dir.Name);
        return false;
    }

    // A pattern is a sequence of folder names, "*" standing for exactly one folder whose
    // name is not known in advance. Matching by segments rather than by string is what
    // keeps "AppData/Local/Mozilla" from being caught up in the Firefox sweep.
    private static bool Matches(string pattern, string rel)
    {
        // "AppData/Local" has two segments and never equals the three-segment
        // "AppData/Local/Mozilla", so lengths must agree before comparing.
        var want = pattern.Split('/');
        var have = rel.Split('/');
        if (want.Length != have.Length) return false;
        for (int i = 0; i < want.Length; i++)
            if (want[i] != "*" && !Ci.Equals(want[i], have[i])) return false;
        return true;
    }

    /// <summary>
    /// The user folder a path lies in, and the path's place relative to it with forward
    /// slashes, or null when the path is not under a user folder. Shared profiles such as
    /// "Users\Public" do not count.
    /// </summary>
    public static (string Home, string Rel)? HomeRelative(string path)
    {
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // The user folder must be the second segment, so "C:\Users\alice" is a profile but
        // "D:\Backup\Users\alice" is not.
        if (parts.Length < 3 || !Ci.Equals(parts[1], "Users") || ExcludedProfiles.Contains(parts[2]))
            return null;
        // For "C:\Users\alice\AppData\Local" this gives ("C:\Users\alice", "AppData/Local"); the
        // profile folder itself gives an empty Rel.
        return ($@"{parts[0]}\{parts[1]}\{parts[2]}", string.Join('/', parts.Skip(3)));
    }

    /// <summary>
    /// The previous Windows installation's folder, when <paramref name="root"/> is the root
    /// of a drive and holds one; otherwise null.
    /// </summary>
    public static FileNode? WindowsOld(FileNode root) =>
        root.Path.Length > 3 ? null
        : root.Children.FirstOrDefault(c => c.IsDirectory && Ci.Equals(c.Name, "Windows.old"));
}
