/*
 * Tests tree search by text, size and file kind, and how files and folders are classed into kinds
 * by extension and by developer folder names.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class SearchAndKindsTests
{
    /// <summary>
    /// The last node is of kind Hidden, with 1,000,000 bytes and no items, so searches can show
    /// they skip it.
    /// </summary>
    private static FileNode Root() => Tree.Root(@"C:\Work",
        Tree.Dir("Résumés", Tree.File("cv.PDF", 200), Tree.File("notes.txt", 50)),
        Tree.Dir("site", Tree.File("site.csproj", 1), Tree.Dir("bin", Tree.File("site.dll", 5000)),
            Tree.Dir("node_modules", Tree.File("index.js", 3000))),
        Tree.File("movie.mkv", 90_000),
        new FileNode("HiddenSpace", NodeKind.Hidden, 1_000_000, 0));

    [Fact]
    public void Search_by_text_ignores_case_and_accents_and_ranks_by_size()
    {
        // Upper-case text without accents still finds Résumés.
        var hits = TreeSearch.Run(new SearchQuery("RESUME"), Root());

        Assert.Equal(["Résumés"], hits.Select(n => n.Name));
        // With no text, only nodes of at least 100 bytes match, biggest first; ordinary folders
        // such as site and Résumés are not listed, and bin and node_modules stand in for their
        // contents.
        Assert.Equal(["movie.mkv", "bin", "node_modules", "cv.PDF"],
            TreeSearch.Run(new SearchQuery("", MinSize: 100), Root()).Select(n => n.Name));
        Assert.Equal(["movie.mkv"], TreeSearch.Run(new SearchQuery("", MinSize: 100), Root(), limit: 1).Select(n => n.Name));
    }

    [Fact]
    public void Search_by_kind_takes_typed_folders_whole()
    {
        var developer = TreeSearch.Run(new SearchQuery(Kind: FileKind.Developer), Root());

        Assert.Equal(["bin", "node_modules"], developer.Select(n => n.Name));
        Assert.Equal(["cv.PDF", "notes.txt"], TreeSearch.Run(new SearchQuery(Kind: FileKind.Documents), Root()).Select(n => n.Name));
        // Whitespace-only text leaves the query inactive.
        Assert.False(new SearchQuery("  ").IsActive);
        // The Hidden node never matches, even when its name fits the text.
        Assert.Empty(TreeSearch.Run(new SearchQuery("Hidden"), Root()));
    }

    [Fact]
    public void FileKinds_go_by_extension_and_by_developer_folder_names()
    {
        Assert.Equal(FileKind.Video, FileKinds.Of(Tree.File("CLIP.MP4", 1)));
        // A name that starts with a dot, or has no extension, has no kind.
        Assert.Null(FileKinds.Of(Tree.File(".gitignore", 1)));
        Assert.Null(FileKinds.Of(Tree.File("README", 1)));
        Assert.Equal(FileKind.Developer, FileKinds.Of(Root().Child("site").Child("bin")));
        // A folder named bin is classed as Developer beside site.csproj, but not in a folder with
        // no project file.
        Assert.Null(FileKinds.Of(Tree.Root(@"C:\x", Tree.Dir("bin")).Child("bin")));
    }
}
