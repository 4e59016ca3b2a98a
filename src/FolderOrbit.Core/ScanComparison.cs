using System.Runtime.CompilerServices;

namespace FolderOrbit.Core;

/// Change highlighting against the root's previous snapshot: which rows grew/shrank and by
/// how much, and which rows reach content that is new — whole subtrees included.
public sealed class ScanComparison
{
    /// <summary>
    /// Sizes are never negative, so -1 cannot clash with a real previous size.
    /// </summary>
    private const long NewMarker = -1; // diff values >= 0 are "previous total size"; -1 marks new content
    private readonly Dictionary<FileNode, long> _previous;

    private ScanComparison(DateTimeOffset baselineDate, Dictionary<FileNode, long> previous)
    {
        BaselineDate = baselineDate;
        _previous = previous;
    }

    /// Note a committed deletion in the comparison, so its change persists. Overlays are
    /// rebuilt from the original diff map on every refresh, so a removal — whose row is
    /// gone — would otherwise silently drop the change its parents had earned. Only the
    /// first recorded change per ancestor survives: the value that existed before any
    /// change this session. The node is already detached, so its size is the removed one.
    /// Ancestors inside new content had no previous size, so they stay new.
    public void NoteRemoval(FileNode node)
    {
        for (var p = node.Parent; p is not null; p = p.Parent)
            if (!IsNew(p)) _previous.TryAdd(p, p.Size + node.Size);
    }

    public DateTimeOffset BaselineDate { get; }

    public long? Delta(FileNode node)
    {
        if (_previous.TryGetValue(node, out var prev))
            return prev == NewMarker ? node.Size : node.Size - prev;
        // The nearest ancestor with an entry decides: a changed directory stops the walk and reads
        // as not new.
        return IsNew(node) ? node.Size : null; // unchanged rows inside new subtrees still read as new
    }

    public bool IsNew(FileNode node)
    {
        for (var n = node; n is not null; n = n.Parent)
            if (_previous.TryGetValue(n, out var prev))
                return prev == NewMarker;
        return false;
    }

    public static ScanComparison Compare(FileNode current, FileNode previous, DateTimeOffset baselineDate)
    {
        // Keys by reference, because a node from another tree with the same name is a different
        // row.
        var diff = new Dictionary<FileNode, long>(ReferenceEqualityComparer.Instance);
        // The root is compared by size only, since it has no name key in the other tree.
        if (current.Size != previous.Size) diff[current] = previous.Size;
        var stack = new Stack<(FileNode Cur, FileNode Old)>();
        stack.Push((current, previous));
        while (stack.TryPop(out var pair))
        {
            // Leaf or emptied folders have nothing left to match.
            if (pair.Cur.Children.Count == 0) continue;
            var olds = new Dictionary<string, FileNode>(pair.Old.Children.Count);
            // On duplicate keys the last old child wins.
            foreach (var o in pair.Old.Children) olds[Key(o)] = o;
            foreach (var n in pair.Cur.Children)
            {
                if (!olds.TryGetValue(Key(n), out var o))
                {
                    // New empty items get no marker, so they are not highlighted.
                    if (n.Size > 0)
                        diff[n] = NewMarker;
                    continue;
                }
                if (n.Size != o.Size)
                {
                    diff[n] = o.Size;
                    // Only directories that changed size are searched further; an unchanged
                    // folder's children are treated as unchanged.
                    if (n.IsDirectory && o.IsDirectory) stack.Push((n, o));
                }
            }
        }
        return new ScanComparison(baselineDate, diff);
    }

    /// <summary>
    /// All synthetic nodes share one key, so a hidden-items node matches its previous counterpart
    /// whatever its name.
    /// </summary>
    private static string Key(FileNode n) => n.IsSynthetic ? "\0hidden" : n.Name;
}
