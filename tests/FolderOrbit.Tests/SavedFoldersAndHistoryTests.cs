/*
 * Tests two persisted lists: saved folders, whose add and remove treat differently spelled paths
 * as one folder, and cleanup history, which round-trips through a JSON file, caps its length and
 * survives a damaged file.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class SavedFoldersAndHistoryTests
{
    [Fact]
    public void Saved_folders_dedupe_spellings_on_add_and_remove_them_all()
    {
        var tmp = Path.GetTempPath();
        var photos = Path.Combine(tmp, "Photos");

        // A trailing separator and a different letter case count as the same folder, so only the
        // first spelling is kept, without its trailing separator.
        var list = SavedFolderList.Adding([photos + Path.DirectorySeparatorChar, Path.Combine(tmp, "PHOTOS"), Path.Combine(tmp, "Music")], []);

        Assert.Equal([photos, Path.Combine(tmp, "Music")], list);
        // Removing matches every stored spelling, case-insensitively, not just the first one.
        Assert.Equal([Path.Combine(tmp, "Music")], SavedFolderList.Removing(photos.ToUpperInvariant(), [photos, photos + Path.DirectorySeparatorChar, Path.Combine(tmp, "Music")]));
    }

    [Fact]
    public void Cleanup_history_saves_loads_and_keeps_the_last_500()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("orbit-history").FullName, "cleanup-history.json");
        var history = new CleanupHistory();
        // Record i is dated i days before the epoch and frees i bytes, so later additions carry
        // older dates.
        for (int i = 0; i < 502; i++)
            history.Add(new CleanupRecord(Guid.NewGuid(), DateTimeOffset.UnixEpoch.AddDays(-i), i, 1, [$"item{i}"]));

        history.Save(file);
        var loaded = CleanupHistory.Load(file);

        // Of 502 records the first two added are dropped, even though they carry the newest dates;
        // the total is then 2 + 3 + … + 501.
        Assert.Equal(500, loaded.Records.Count);
        Assert.Equal("item2", loaded.Records[0].SampleNames[0]);
        Assert.Equal(Enumerable.Range(2, 500).Sum(), loaded.TotalBytes);
        Assert.Equal("item2", loaded.Recent.First().SampleNames[0]);
        loaded.Remove(loaded.Records[0].Id);
        Assert.Equal(499, loaded.Records.Count);

        // Malformed JSON loads as an empty history rather than throwing.
        File.WriteAllText(file, "{ broken");
        Assert.Empty(CleanupHistory.Load(file).Records);
    }
}
