using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace FolderOrbit.Core;

public sealed record ScanSnapshotInfo(string Path, string Name, DateTimeOffset Date, long? ExpectedBytes, bool IsVolume, long ErrorCount)
{
    /// Size of the stored root node, filled in when the cache is read.
    public long? ScannedBytes { get; init; }
}

public sealed class ScanCacheCorruptException() : IOException("Corrupt scan cache file.");

/// Lazy on-disk source for one scanned root's node tree. The binary format
/// (v1, little-endian) is a flattened pre-order walk of the
/// FileNode tree: each record is name + kind/unreadable flags + own size + subtree
/// ItemCount + child count, and the tree is rebuilt from that in a single pass —
/// so it survives any tree depth (no recursion limits), and writing streams children
/// straight out of FileNode.Children without materializing the whole list first.
public static class ScanCache
{
    private const byte Version = 1;
    private static ReadOnlySpan<byte> Magic => "DLSC"u8;

    /// Where scan caches live: %LOCALAPPDATA%\FolderOrbit\Scans.
    public static string Directory { get; set; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderOrbit", "Scans");

    public static string FilePath(string path)
    {
        // FNV-1a 64: keys the cache by root path; not a security hash.
        ulong h = 0xcbf29ce484222325UL;
        // Hashes the exact UTF-8 bytes of the path, so two spellings of one folder (case, trailing
        // separator) get different cache files.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(path))
            h = (h ^ b) * 0x100000001b3UL;
        return System.IO.Path.Combine(Directory, $"{h:x16}.dlscan");
    }

    public static string PreviousFilePath(string path) =>
        System.IO.Path.ChangeExtension(FilePath(path), ".prev.dlscan");

    /// Moving the current rescan to ".prev.dlscan" keeps it as the snapshot the new one is
    /// compared against — one rename, no second copy of a tree that can run to hundreds of MB.
    /// Do it only once the new scan has actually completed: the rename destroys the old
    /// snapshot, while a cancelled/errored scan saves nothing new — renaming first would leave
    /// the root with no snapshot of either kind.
    public static void RotateToPrevious(string path)
    {
        var file = FilePath(path);
        if (File.Exists(file))
            File.Move(file, PreviousFilePath(path), overwrite: true);
    }

    public static void Save(FileNode root, ScanSnapshotInfo info)
    {
        System.IO.Directory.CreateDirectory(Directory);

        // Write a sibling temp file and swap it in, so an interrupted write (crash,
        // power loss, kill) can never corrupt the previous good snapshot, and a
        // concurrent Load never opens a half-written file.
        var file = FilePath(info.Path);
        var tmp = file + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1 << 16))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(Magic);                 // format header
            w.Write(Version);
            w.WriteString(info.Path);       // snapshot metadata (info-only reads skip the tree)
            w.WriteString(info.Name);
            // Stored as seconds in a double; the reader multiplies by 1000 and rounds, so the
            // millisecond value comes back exactly, e.g. 1700000000.123 becomes 1700000000123 ms.
            w.Write(info.Date.ToUnixTimeMilliseconds() / 1000.0);
            // A null expected size is stored as -1, and the reader turns any negative value back
            // into null.
            w.Write(info.ExpectedBytes ?? -1L);
            w.Write((byte)(info.IsVolume ? 1 : 0));
            w.Write(info.ErrorCount);
            var stack = new Stack<FileNode>();
            stack.Push(root);
            while (stack.TryPop(out var n))
            {
                w.WriteString(n.Name);
                // The low seven bits carry the kind and 0x80 flags an unreadable node; the reader
                // splits them with the same masks.
                w.Write((byte)((byte)n.Kind | (n.IsUnreadable ? 0x80 : 0)));
                w.Write(n.Size);
                w.Write(n.ItemCount);
                w.Write((uint)n.Children.Count);
                // Children are pushed in reverse so they pop in their original order, keeping the
                // pre-order walk and the sibling order the loader rebuilds.
                for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
            }
        }
        // The rename happens only after the writer is disposed and flushed, so the final name only
        // ever points at a complete file.
        File.Move(tmp, file, overwrite: true);
    }


    private static void WriteString(this BinaryWriter w, string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        w.Write((uint)b.Length);
        w.Write(b);
    }

    /// Path/name/date (and expected size) without loading the tree — this is what the
    /// manage-scans list reads over every cache file.
    public static ScanSnapshotInfo? Info(string path) => InfoAt(FilePath(path), path);
    public static ScanSnapshotInfo? PreviousInfo(string path) => InfoAt(PreviousFilePath(path), path);

    private static ScanSnapshotInfo? InfoAt(string file, string? path)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(file));
            var info = ReadHeader(r);
            // Two paths can share a hash, so a file that records another root counts as absent.
            if (path is not null && info.Path != path) return null;
            // Scanned size taken from the root node's record.
            return info with { ScannedBytes = ReadRecord(r, null).Node.Size };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Every cache's snapshot info, for the manage-scans list.
    public static List<ScanSnapshotInfo> AllInfos()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        return System.IO.Directory.EnumerateFiles(Directory, "*.dlscan")
            .Where(f => !f.EndsWith(".prev.dlscan", StringComparison.OrdinalIgnoreCase)).Select(f => (File: f, Info: InfoAt(f, null)))
            .Where(x => x.Info is not null && string.Equals(FilePath(x.Info.Path), x.File, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Info!).ToList();
    }

    /// Loads the whole tree.
    /// throws <see cref="ScanCacheCorruptException"/> on a truncated/foreign file — callers
    /// treat that as a cache miss and rescan rather than crash on user data.
    public static (FileNode Root, ScanSnapshotInfo Info)? Load(string path) => LoadAt(FilePath(path), path);
    public static (FileNode Root, ScanSnapshotInfo Info)? LoadPrevious(string path) => LoadAt(PreviousFilePath(path), path);

    private static (FileNode Root, ScanSnapshotInfo Info)? LoadAt(string file, string? path)
    {
        // Only a missing file counts as a miss here; read and corruption errors go to the caller.
        if (!File.Exists(file)) return null;
        using var r = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 16));
        var info = ReadHeader(r);
        if (info.Path != path) return null; // hash collision — treat as a miss
        var (root, childCount) = ReadRecord(r, info.Path);
        // Iterative rebuild of the flattened pre-order walk: <count> children follow
        // their parent's record (sibling order preserved).
        var stack = new Stack<(FileNode Node, int Remaining)>();
        stack.Push((root, childCount));
        while (stack.TryPop(out var top))
        {
            // A parent with no remaining children is dropped; since its count was pushed back
            // before reading a child, the rest of its children follow after that child's whole
            // subtree.
            if (top.Remaining == 0) continue;
            stack.Push((top.Node, top.Remaining - 1));
            var (child, grand) = ReadRecord(r, null);
            top.Node.AddChild(child);
            // Leaf nodes are never pushed, so the stack holds only nodes that still expect
            // records.
            if (grand > 0) stack.Push((child, grand));
        }
        return (root, info with { ScannedBytes = root.Size });
    }

    public static void Delete(string path)
    {
        File.Delete(FilePath(path));
        File.Delete(PreviousFilePath(path));
    }

    private static ScanSnapshotInfo ReadHeader(BinaryReader r)
    {
        try
        {
            if (!r.ReadBytes(4).AsSpan().SequenceEqual(Magic) || r.ReadByte() != Version)
                throw new ScanCacheCorruptException();
            string path = r.ReadUtf8();
            string name = r.ReadUtf8();
            // The inverse of the write in Save.
            var date = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(r.ReadDouble() * 1000));
            long expected = r.ReadInt64();
            bool isVolume = r.ReadByte() == 1;
            long errors = r.ReadInt64();
            return new ScanSnapshotInfo(path, name, date, expected < 0 ? null : expected, isVolume, errors);
        }
        catch (EndOfStreamException) { throw new ScanCacheCorruptException(); }
    }

    private static (FileNode Node, int Children) ReadRecord(BinaryReader r, string? rootPath)
    {
        try
        {
            string name = r.ReadUtf8();
            byte b = r.ReadByte();
            long size = r.ReadInt64();
            long items = r.ReadInt64();
            uint kids = r.ReadUInt32();
            // Kind values above Hidden read as File instead of failing, so unknown kinds still load.
            var kind = (b & 0x7F) switch { var k when k <= (int)NodeKind.Hidden => (NodeKind)k, _ => NodeKind.File };
            // A child count above int.MaxValue overflows the checked cast and is reported as
            // corruption.
            return (new FileNode(name, kind, size, items, rootPath) { IsUnreadable = (b & 0x80) != 0 }, checked((int)kids));
        }
        catch (Exception ex) when (ex is EndOfStreamException or OverflowException) { throw new ScanCacheCorruptException(); }
    }


    private static string ReadUtf8(this BinaryReader r)
    {
        uint n = r.ReadUInt32();
        // Caps the length before allocating, so a garbage length cannot ask for gigabytes.
        if (n > 1 << 20) throw new ScanCacheCorruptException(); // no path/name is near 1 MiB UTF-8
        byte[] b = r.ReadBytes((int)n);
        // A short read means the file ended inside the string.
        if (b.Length != n) throw new ScanCacheCorruptException();
        return Encoding.UTF8.GetString(b);
    }
}
