/*
 * Tests comparing a fresh scan with an earlier one: each node gets a size delta and a new flag,
 * and a removal noted after the scan shifts every ancestor's delta.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class ScanComparisonTests
{
    private static FileNode Previous() => Tree.Root(@"C:\",
        Tree.Dir("Games", Tree.File("a.pak", 1000), Tree.File("b.pak", 500)),
        Tree.Dir("Music", Tree.File("song.mp3", 300)),
        Tree.Dir("Old", Tree.File("gone.txt", 50)));

    private static FileNode Current() => Tree.Root(@"C:\",
        Tree.Dir("Games", Tree.File("a.pak", 4000), Tree.File("b.pak", 200)),
        Tree.Dir("Music", Tree.File("song.mp3", 300)),
        Tree.Dir("Video", Tree.Dir("Clips", Tree.File("clip.mp4", 800))));

    [Fact]
    public void Compare_marks_grown_shrunk_new_and_unchanged_rows()
    {
        var current = Current();
        var cmp = ScanComparison.Compare(current, Previous(), DateTimeOffset.UnixEpoch);
        var games = current.Child("Games");

        // Current totals 4000 + 200 + 300 + 800 = 5300 and previous 1000 + 500 + 300 + 50 = 1850,
        // so the root grew by 3450.
        Assert.Equal(5300 - 1850, cmp.Delta(current));
        Assert.Equal(3000, cmp.Delta(games.Child("a.pak")));
        Assert.Equal(-300, cmp.Delta(games.Child("b.pak")));
        // An unchanged node gives null, not 0.
        Assert.Null(cmp.Delta(current.Child("Music")));
        Assert.False(cmp.IsNew(current.Child("Music")));
        var clip = current.Child("Video").Child("Clips").Children[0];
        Assert.True(cmp.IsNew(clip));
        // A node absent from the previous scan counts as new, and its delta is its whole size.
        Assert.Equal(800, cmp.Delta(clip));
    }

    [Fact]
    public void A_removal_noted_after_detaching_shows_as_shrinkage_of_every_ancestor()
    {
        var current = Current();
        var cmp = ScanComparison.Compare(current, Previous(), DateTimeOffset.UnixEpoch);
        var music = current.Child("Music");
        var song = music.Children[0];

        song.Detach();
        // NoteRemoval runs after Detach; Music's delta then goes from none to -300, and the root's
        // from 3450 to 3150.
        cmp.NoteRemoval(song);

        Assert.Equal(-300, cmp.Delta(music));
        Assert.Equal(5300 - 1850 - 300, cmp.Delta(current));

        var video = Tree.Dir("Video", Tree.File("a.mp4", 800), Tree.File("b.mp4", 100));
        var fresh = ScanComparison.Compare(Tree.Root(@"C:\", Tree.Dir("New", video)), Tree.Root(@"C:\"), DateTimeOffset.UnixEpoch);
        var a = video.Child("a.mp4");
        a.Detach();
        fresh.NoteRemoval(a);
        // Removing one child of a wholly new folder leaves its sibling still marked new.
        Assert.True(fresh.IsNew(video.Child("b.mp4")));
    }
}
