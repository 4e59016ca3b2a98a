/*
 * Tests the disk scanner on real files in a per-test temp folder: size and count roll-up,
 * biggest-first order, final progress, symlinks listed but not followed, unreadable roots, unseen
 * volume space, cancellation, and keeping totals when a node is detached and reattached.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class ScannerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orbit-scan").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Keeps only the most recent report, so a test can check the final progress value.
    /// </summary>
    private sealed class LastProgress : IProgress<ScanProgress>
    {
        public ScanProgress? Last { get; private set; }
        public void Report(ScanProgress value) => Last = value;
    }

    /// <summary>
    /// Creates any missing parent folders and writes a zero-filled file of the given size.
    /// </summary>
    private void Write(string relative, int bytes)
    {
        var file = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, new byte[bytes]);
    }

    [Fact]
    public void Scan_sums_subtrees_orders_children_biggest_first_and_reports_progress()
    {
        Write("a/one.bin", 300);
        Write("a/two.bin", 100);
        Write("b.txt", 500);
        Directory.CreateDirectory(Path.Combine(_dir, "empty"));
        var progress = new LastProgress();

        var (root, errors) = Scanner.Scan(_dir, progress: progress);

        Assert.Equal(0, errors);
        // ItemCount counts files only: three files, while the folders a and empty add nothing.
        Assert.Equal((900L, 3L), (root.Size, root.ItemCount));
        // Children sort by size: b.txt at 500, a at 400, the empty folder at 0.
        Assert.Equal(["b.txt", "a", "empty"], root.Children.Select(c => c.Name));
        var a = root.Child("a");
        Assert.Equal(["one.bin", "two.bin"], a.Children.Select(c => c.Name));
        Assert.Equal((400L, 2L), (a.Size, a.ItemCount));
        Assert.Equal(_dir + "\\a\\one.bin", a.Children[0].Path);
        Assert.False(root.Child("empty").CanDrillDown);
        // The final report carries totals that match the tree: 900 bytes and 3 files.
        Assert.Equal(new ScanProgress(900, 3, 3, 0, null), progress.Last);
    }

    [Fact]
    public void Scan_lists_links_without_following_them()
    {
        Write("real/data.bin", 1000);
        Directory.CreateSymbolicLink(Path.Combine(_dir, "link"), Path.Combine(_dir, "real"));

        var (root, _) = Scanner.Scan(_dir);

        // Only real\data.bin counts; the link adds no bytes and gets no children, so its target is
        // not scanned twice.
        Assert.Equal(1000, root.Size);
        Assert.Equal(NodeKind.Symlink, root.Child("link").Kind);
        Assert.Empty(root.Child("link").Children);
    }

    [Fact]
    public void Scan_of_an_unreadable_folder_marks_it_and_counts_an_error()
    {
        // A missing folder does not throw: the root comes back unreadable and empty, with one
        // error counted.
        var (root, errors) = Scanner.Scan(Path.Combine(_dir, "missing"));

        Assert.True(root.IsUnreadable);
        Assert.Equal(1, errors);
        Assert.Empty(root.Children);
    }

    [Fact]
    public void Scan_of_a_volume_turns_unseen_used_space_into_one_hidden_child()
    {
        Write("a.bin", 400);

        var (root, _) = Scanner.Scan(_dir, usedBytes: 1000);

        // 1000 used bytes against 400 found give a synthetic child of 600, which sorts first as
        // the biggest.
        Assert.Equal(1000, root.Size);
        var hidden = root.Children[0];
        Assert.True(hidden.IsSynthetic);
        Assert.Equal(600, hidden.Size);
        // When used bytes are below what was found, no hidden child is added and only a.bin
        // remains.
        Assert.Single(Scanner.Scan(_dir, usedBytes: 100).Root.Children);
    }

    [Fact]
    public void Scan_stops_when_cancelled()
    {
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();

        // A token already cancelled before the call makes Scan throw rather than return a partial
        // tree.
        Assert.Throws<OperationCanceledException>(() => Scanner.Scan(_dir, cancel: cancel.Token));
    }

    [Fact]
    public void Detach_and_reattach_keep_every_ancestor_total()
    {
        var big = Tree.File("big.iso", 700);
        var root = Tree.Root(@"C:\", Tree.Dir("Users", Tree.Dir("me", big, Tree.File("small.txt", 300))));
        var me = root.Child("Users").Child("me");

        // Detach takes big.iso out of its parent's children and subtracts 700 bytes and 1 item
        // from every ancestor, yet keeps its Parent link and full path.
        big.Detach();

        Assert.Equal((300L, 1L), (root.Size, root.ItemCount));
        Assert.Equal(["small.txt"], me.Children.Select(c => c.Name));
        Assert.Same(me, big.Parent);
        Assert.Equal(@"C:\Users\me\big.iso", big.Path);

        // Reattach puts it back in biggest-first order and restores every total; Ancestry then
        // runs from the root to the node itself.
        big.Reattach();

        Assert.Equal((1000L, 2L), (root.Size, root.ItemCount));
        Assert.Equal(["big.iso", "small.txt"], me.Children.Select(c => c.Name));
        Assert.Equal([root, root.Child("Users"), me, big], big.Ancestry);
    }
}
