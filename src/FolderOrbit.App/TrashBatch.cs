using FolderOrbit.Core;

namespace FolderOrbit.App;

/// <summary>What the deleted rows need back, by section, in case the recycle bin comes back
/// unavailable: the record has already been handed on as "Recycled", so there is no second
/// notification to clean up against and the undo has to produce that one itself.</summary>
public sealed record TrashBatch(CleanupRecord Record, List<TrashBatch.Item> Items)
{
    /// <summary>
    /// RecycledPath is null when the item has no recycled location; Parent is null for a node with
    /// no parent.
    /// </summary>
    public sealed record Item(FileNode Node, FileNode? Parent, string OriginalPath, string? RecycledPath);
}
