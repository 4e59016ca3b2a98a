/*
 * Tests the on-disk scan cache: a saved tree and its info load back identical, one rotation keeps
 * the older snapshot as previous, and a damaged file raises a corrupt-cache exception. Every test
 * points the static cache folder at a fresh temp folder and deletes it afterwards.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class ScanCacheTests : IDisposable
{
    private const string Root = @"D:\Projects";

    /// <summary>
    /// ScanCache.Directory is static, so each test instance redirects it before any Save or Load
    /// runs.
    /// </summary>
    public ScanCacheTests() => ScanCache.Directory = Directory.CreateTempSubdirectory("orbit-cache").FullName;

    public void Dispose() => Directory.Delete(ScanCache.Directory, recursive: true);

    private static ScanSnapshotInfo Info(DateTimeOffset date) => new(Root, "Projects", date, null, false, 2);

    private static FileNode Scan(long appSize)
    {
        var locked = Tree.Dir("locked");
        var root = Tree.Root(Root, Tree.Dir("app", Tree.File("app.exe", appSize), Tree.File("readme.md", 10)), locked);
        // The flag is set after linking, so the saved tree carries an unreadable folder with no
        // children and no size.
        locked.IsUnreadable = true;
        return root;
    }

    [Fact]
    public void Save_then_load_gives_back_the_tree_and_its_info()
    {
        // A timestamp with millisecond part 123 shows the saved date keeps millisecond precision.
        var date = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);
        ScanCache.Save(Scan(500), Info(date));

        var (root, info) = ScanCache.Load(Root)!.Value;

        Assert.Equal(Root, root.Path);
        // 500 bytes of exe plus 10 of readme give 510; the locked folder adds no items, so the
        // count is 2.
        Assert.Equal((510L, 2L), (root.Size, root.ItemCount));
        Assert.Equal(["app", "locked"], root.Children.Select(c => c.Name));
        Assert.Equal(["app.exe", "readme.md"], root.Child("app").Children.Select(c => c.Name));
        Assert.Equal(@"D:\Projects\app\app.exe", root.Child("app").Children[0].Path);
        Assert.True(root.Child("locked").IsUnreadable);
        // Save records the tree's 510 bytes as ScannedBytes on the stored info; every other field
        // comes back as passed.
        Assert.Equal(Info(date) with { ScannedBytes = 510 }, info);
        Assert.Equal(info, ScanCache.Info(Root));
        Assert.Null(ScanCache.Load(@"D:\Other"));
    }

    [Fact]
    public void Rotate_keeps_the_old_snapshot_as_previous()
    {
        ScanCache.Save(Scan(500), Info(DateTimeOffset.UnixEpoch));
        ScanCache.RotateToPrevious(Root);
        ScanCache.Save(Scan(900), Info(DateTimeOffset.UnixEpoch.AddDays(1)));

        Assert.Equal(910, ScanCache.Load(Root)!.Value.Root.Size);
        Assert.Equal(510, ScanCache.LoadPrevious(Root)!.Value.Root.Size);
        Assert.Equal(510, ScanCache.PreviousInfo(Root)!.ScannedBytes);
        Assert.Equal([Root], ScanCache.AllInfos().Select(i => i.Path));
    }

    [Fact]
    public void A_corrupt_or_truncated_cache_reads_as_corrupt_not_as_a_tree()
    {
        ScanCache.Save(Scan(500), Info(DateTimeOffset.UnixEpoch));
        var file = ScanCache.FilePath(Root);
        var whole = File.ReadAllBytes(file);
        // Cutting the last 5 bytes simulates a half-written file; Load must throw instead of
        // returning a partial tree or null.
        File.WriteAllBytes(file, whole[..(whole.Length - 5)]);

        Assert.Throws<ScanCacheCorruptException>(() => ScanCache.Load(Root));

        File.WriteAllText(file, "not a scan");
        Assert.Throws<ScanCacheCorruptException>(() => ScanCache.Load(Root));
        // Info returns null for the same unreadable file instead of throwing.
        Assert.Null(ScanCache.Info(Root));
    }
}
