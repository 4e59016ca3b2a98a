/*
 * Checks the cleanup advisor against a hand-built drive: which folders and files land in each
 * cleanup category, which look-alikes are left out, how categories are ordered and filtered by a
 * minimum size, and the two path helpers it relies on.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class CleanupAdvisorTests
{
    private const long MB = 1_000_000;

    /// <summary>
    /// The fixture mixes real candidates under C:\Users\alice with look-alikes: node_modules under
    /// Windows, $Recycle.Bin and AppData, an installer in Users\Public, a bin with no project file
    /// beside it, a 10 KB node_modules and a 10-byte temp file.
    /// </summary>
    private static FileNode Drive() => Tree.Root(@"C:\",
        Tree.Dir("Windows", Tree.Dir("node_modules", Tree.File("x.js", 9 * MB))),
        Tree.Dir("$Recycle.Bin", Tree.Dir("node_modules", Tree.File("x.js", 9 * MB))),
        Tree.Dir("Users",
            Tree.Dir("Public", Tree.Dir("Downloads", Tree.File("shared.exe", 9 * MB))),
            Tree.Dir("alice",
                Tree.Dir("AppData",
                    Tree.Dir("Local",
                        Tree.Dir("Temp", Tree.File("log.tmp", 2 * MB), Tree.Dir("setup-1", Tree.File("a.cab", 3 * MB)), Tree.File("tiny.tmp", 10)),
                        Tree.Dir("Google", Tree.Dir("Chrome", Tree.Dir("User Data", Tree.Dir("Default",
                            Tree.Dir("Cache", Tree.File("data_1", 5 * MB)), Tree.Dir("History", Tree.File("h", 5 * MB)))))),
                        Tree.Dir("SomeApp", Tree.Dir("node_modules", Tree.File("x.js", 9 * MB))))),
                Tree.Dir("Downloads", Tree.File("setup.EXE", 4 * MB), Tree.File("photo.jpg", 4 * MB),
                    Tree.Dir("proj", Tree.Dir("node_modules", Tree.File("x.js", 2 * MB)))),
                Tree.Dir(".nuget", Tree.Dir("packages", Tree.File("p.nupkg", 6 * MB))),
                Tree.Dir("code",
                    Tree.Dir("app", Tree.File("app.csproj", 1), Tree.Dir("bin", Tree.File("app.dll", 3 * MB)), Tree.Dir("obj", Tree.File("o", 2 * MB))),
                    Tree.Dir("tool", Tree.Dir("bin", Tree.File("tool", 3 * MB))),
                    Tree.Dir("web", Tree.Dir("node_modules", Tree.File("x.js", 10_000)))))));

    [Fact]
    public void Suggestions_find_each_category_and_skip_what_is_not_safe()
    {
        var found = CleanupAdvisor.Suggestions(Drive()).ToDictionary(c => c.Kind, c => c.Items.Select(n => n.Path).ToList());

        // Temp items come biggest first: setup-1 at 3 MB before log.tmp at 2 MB, while tiny.tmp at
        // 10 bytes is left out.
        Assert.Equal([@"C:\Users\alice\AppData\Local\Temp\setup-1", @"C:\Users\alice\AppData\Local\Temp\log.tmp"], found[CleanupKind.TempFiles]);
        Assert.Equal([@"C:\Users\alice\AppData\Local\Google\Chrome\User Data\Default\Cache"], found[CleanupKind.BrowserCaches]);
        Assert.Equal([@"C:\Users\alice\.nuget\packages"], found[CleanupKind.PackageCaches]);
        Assert.Equal([@"C:\Users\alice\Downloads\setup.EXE"], found[CleanupKind.Installers]);
        Assert.Equal([@"C:\Users\alice\Downloads\proj\node_modules"], found[CleanupKind.NodeModules]);
        Assert.Equal([@"C:\Users\alice\code\app\bin", @"C:\Users\alice\code\app\obj"], found[CleanupKind.BuildOutputs]);
        // Exactly six categories means every look-alike in the fixture produced nothing, not even
        // an empty category.
        Assert.Equal(6, found.Count);
    }

    [Fact]
    public void Suggestions_come_biggest_category_first_and_honour_the_minimum()
    {
        var categories = CleanupAdvisor.Suggestions(Drive(), minimumSize: 4 * MB);

        // The minimum filters single items, and a size equal to it passes: temp items of 3 and 2
        // MB drop, the 4 MB setup.EXE stays. The remaining categories then sort by total: 6 MB
        // packages, 5 MB cache, 4 MB installer.
        Assert.Equal([CleanupKind.PackageCaches, CleanupKind.BrowserCaches, CleanupKind.Installers], categories.Select(c => c.Kind));
        Assert.Equal(6 * MB, categories[0].TotalSize);
    }

    [Fact]
    public void HomeRelative_and_WindowsOld_read_windows_paths()
    {
        // HomeRelative splits a path into the user's home folder and the rest with forward
        // slashes; a Users folder not at the drive root, or the Public profile, gives null.
        Assert.Equal((@"C:\Users\bob", "AppData/Local"), CleanupAdvisor.HomeRelative(@"C:\Users\bob\AppData\Local"));
        Assert.Null(CleanupAdvisor.HomeRelative(@"D:\Backup\Users\bob"));
        Assert.Null(CleanupAdvisor.HomeRelative(@"C:\Users\Public\Music"));
        var old = Tree.Dir("Windows.old", Tree.File("x", 1));
        // WindowsOld finds the folder only when the scanned root is a drive root.
        Assert.Same(old, CleanupAdvisor.WindowsOld(Tree.Root(@"C:\", old)));
        Assert.Null(CleanupAdvisor.WindowsOld(Tree.Root(@"C:\Data", Tree.Dir("Windows.old"))));
    }
}
