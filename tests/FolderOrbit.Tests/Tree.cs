/*
 * Builds scan trees by hand for the tests, so each test starts from a known shape without touching
 * the disk.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

/// <summary>Builds scan trees by hand, with Windows paths, the way the scanner leaves them.</summary>
internal static class Tree
{
    public static FileNode Root(string path, params FileNode[] children) =>
        Link(new FileNode(path, NodeKind.Directory, children.Sum(c => c.Size), children.Sum(c => c.ItemCount), path), children);

    public static FileNode Dir(string name, params FileNode[] children) =>
        Link(new FileNode(name, NodeKind.Directory, children.Sum(c => c.Size), children.Sum(c => c.ItemCount)), children);

    public static FileNode File(string name, long size) => new(name, NodeKind.File, size, 1);

    /// <summary>
    /// Single throws unless exactly one child has that name.
    /// </summary>
    public static FileNode Child(this FileNode node, string name) => node.Children.Single(c => c.Name == name);

    private static FileNode Link(FileNode node, FileNode[] children)
    {
        // Adding children biggest first gives them the order a real scan leaves them in.
        foreach (var child in children.OrderByDescending(c => c.Size)) node.AddChild(child);
        return node;
    }
}
