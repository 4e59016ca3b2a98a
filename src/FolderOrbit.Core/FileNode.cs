namespace FolderOrbit.Core;

/// <summary>
/// One folder, file or synthetic entry of a scan tree. Size and ItemCount are the totals of the
/// whole subtree, as scanned or as stored in the cache, so AddChild only links a node; Detach
/// and Reattach take a subtree out and put it back, and keep every ancestor's totals right.
/// </summary>
public sealed class FileNode
{
    private readonly string? _rootPath;
    private List<FileNode>? _children;

    /// <param name="rootPath">The full path, given only for the root of a tree.</param>
    public FileNode(string name, NodeKind kind, long size, long itemCount, string? rootPath = null)
    {
        Name = name;
        Kind = kind;
        Size = size;
        ItemCount = itemCount;
        _rootPath = rootPath;
    }

    public string Name { get; }
    public NodeKind Kind { get; }

    /// <summary>Bytes in the whole subtree.</summary>
    public long Size { get; internal set; }

    /// <summary>Files in the whole subtree; 1 for a file.</summary>
    public long ItemCount { get; internal set; }

    /// <summary>A folder whose contents could not be listed.</summary>
    public bool IsUnreadable { get; internal set; }

    /// <summary>Kept after Detach, so the node still knows where it came from.</summary>
    public FileNode? Parent { get; private set; }

    /// <summary>Biggest first, as scanned.</summary>
    public IReadOnlyList<FileNode> Children => _children ?? (IReadOnlyList<FileNode>)Array.Empty<FileNode>();

    public bool IsDirectory => Kind == NodeKind.Directory;

    /// <summary>Space the scan could not see; no file or folder on disk stands behind it.</summary>
    public bool IsSynthetic => Kind == NodeKind.Hidden;

    public bool CanDrillDown => IsDirectory && Children.Count > 0;

    /// <summary>From the root down to this node, for the breadcrumb.</summary>
    public IReadOnlyList<FileNode> Ancestry
    {
        get
        {
            var list = new List<FileNode>();
            for (var n = this; n is not null; n = n.Parent) list.Add(n);
            list.Reverse();
            return list;
        }
    }

    /// <summary>The Windows path: the parent's path and the name, joined with a backslash.</summary>
    public string Path
    {
        get
        {
            if (Parent is null) return _rootPath ?? Name;
            var parent = Parent.Path;
            return parent.EndsWith('\\') ? parent + Name : parent + '\\' + Name;
        }
    }

    public void AddChild(FileNode child)
    {
        child.Parent = this;
        (_children ??= []).Add(child);
    }

    /// <summary>Takes this subtree out of its parent and its totals out of every ancestor.</summary>
    public void Detach()
    {
        if (Parent?._children?.Remove(this) != true) return;
        for (var p = Parent; p is not null; p = p.Parent)
        {
            p.Size -= Size;
            p.ItemCount -= ItemCount;
        }
    }

    /// <summary>Puts a detached subtree back in its place by size, and its totals back.</summary>
    public void Reattach()
    {
        if (Parent is null || Parent.Children.Contains(this)) return;
        var siblings = Parent._children ??= [];
        int at = siblings.FindIndex(c => c.Size < Size);
        siblings.Insert(at < 0 ? siblings.Count : at, this);
        for (var p = Parent; p is not null; p = p.Parent)
        {
            p.Size += Size;
            p.ItemCount += ItemCount;
        }
    }

    internal void SortChildren() =>
        _children?.Sort((a, b) => b.Size != a.Size ? b.Size.CompareTo(a.Size) : string.CompareOrdinal(a.Name, b.Name));
}
