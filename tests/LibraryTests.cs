/*
 * Covers the library model: LibraryScan builds a folder tree and file list, LibraryState keeps
 * open folders, ratings and hand order per relative path, and FolderRows turns the tree plus state
 * into display rows. The same state object is passed to both flattening and ordering, so a change
 * made through SetOpen or Place shows up in the next Flatten or HandOrder call. It also checks the
 * view-option text format, column widths, natural sorting, masonry layout and the thumbnail
 * metadata file.
 */
using EVRARO;

namespace Axi.Tests;

public sealed class LibraryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("axi-lib-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Unlike the other test class, every file is written with the same one-character content.
    /// </summary>
    string Touch(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>
    /// Only names ending in ".png" pass the filter, so note.txt is left out of the file list.
    /// </summary>
    LibraryScan Scan() => LibraryScan.Run(_dir, p => p.EndsWith(".png"), CancellationToken.None);

    [Fact]
    public void ScanSkipsHiddenFoldersAndCountsListedFiles()
    {
        Touch("a/1.png");
        Touch("b/c/2.png");
        Touch("b/note.txt");
        // Both folders starting with a dot are skipped, together with the pictures inside them.
        Touch(".hidden/3.png");
        Touch(".axe-thumbs/4.png");

        var scan = Scan();

        Assert.Equal(["a", "b"], scan.Tree.Children.Select(c => c.Name));
        Assert.NotNull(scan.Find("b/c"));
        Assert.Null(scan.Find(".hidden"));
        // Two pictures pass: 1.png and 2.png.
        Assert.Equal(2, scan.Files.Count);
        Assert.Equal(2, scan.Tree.DeepCount);
        // "b" holds only note.txt directly, which the filter drops, so its own count is 0 even
        // though its subtree has a picture.
        Assert.Equal(0, scan.Find("b")!.Count);
    }

    [Fact]
    public void ScanOfMissingFolderIsEmpty()
    {
        // A missing root gives an empty tree and list, not an exception.
        var scan = LibraryScan.Run(Path.Combine(_dir, "gone"), _ => true, CancellationToken.None);
        Assert.Empty(scan.Tree.Children);
        Assert.Empty(scan.Files);
    }

    [Fact]
    public void StateIsSavedAndReadBack()
    {
        var picture = Touch("day/shot.png");
        var state = new LibraryState(_dir);
        state.SetOpen("day", true);
        state.SetRating(picture, 4);
        state.SetOrder("day", ["shot.png"]);
        state.Save();
        // Saving clears the dirty flag.
        Assert.False(state.Dirty);

        var again = new LibraryState(_dir);
        again.Load();
        Assert.True(again.IsOpen("day"));
        Assert.Equal(4, again.Rating(picture));
        Assert.Equal(["shot.png"], again.OrderOf("day"));
        // The state file is written directly into the library root.
        Assert.True(File.Exists(Path.Combine(_dir, LibraryState.FileName)));
    }

    [Fact]
    public void DamagedStateReadsEmpty()
    {
        File.WriteAllText(Path.Combine(_dir, LibraryState.FileName), "{ not json");
        var state = new LibraryState(_dir);
        state.Load();
        // Text that is not valid JSON loads as empty state instead of throwing.
        Assert.Empty(state.OpenFolders);
    }

    [Fact]
    public void StateFollowsMovesAndKeepsRatingsOfRemovedFiles()
    {
        var picture = Touch("old/shot.png");
        var state = new LibraryState(_dir);
        state.SetOpen("old", true);
        state.SetRating(picture, 3);

        // Moving a folder carries its open flag and the ratings of files inside it over to the new
        // path.
        state.Moved([(Path.Combine(_dir, "old"), Path.Combine(_dir, "new"))]);
        var moved = Path.Combine(_dir, "new", "shot.png");
        Assert.True(state.IsOpen("new"));
        Assert.Equal(3, state.Rating(moved));

        state.Removed(moved);
        // Removing a file hides its rating, showing 0.
        Assert.Equal(0, state.Rating(moved));
        state.Restored(moved);
        // Restoring the file brings back the remembered rating of 3.
        Assert.Equal(3, state.Rating(moved));
    }

    [Fact]
    public void MovesThatTouchNothingLeaveStateCleanAndCaseRenamesKeepRatings()
    {
        var picture = Touch("shot.png");
        var state = new LibraryState(_dir);
        state.SetRating(picture, 2);
        state.Save();
        var file = Path.Combine(_dir, LibraryState.FileName);
        // A move between the state file's temporary name and the state file itself changes no
        // tracked entry, so the state stays clean.
        state.Moved([(file + ".tmp", file)]);
        Assert.False(state.Dirty);

        state.Moved([(picture, Path.Combine(_dir, "SHOT.png"))]);
        // A rename that only changes letter case still finds the rating under the old path, so
        // path matching here ignores case.
        Assert.Equal(2, state.Rating(picture));
    }

    [Fact]
    public void RelativePathsUseSlashesAndStayInsideTheRoot()
    {
        var state = new LibraryState(_dir);
        // Relative paths always use forward slashes, whatever separator the system uses.
        Assert.Equal("a/b", state.RelativeOf(Path.Combine(_dir, "a", "b")));
        Assert.Equal("", state.RelativeOf(_dir));
        // A path outside the root gives null.
        Assert.Null(state.RelativeOf(Path.GetTempPath()));
        Assert.Equal("a", LibraryState.ParentOf("a/b"));
        // A top-level entry's parent is the root, written as "".
        Assert.Equal("", LibraryState.ParentOf("a"));
    }

    [Fact]
    public void ViewOptionsReadTheirOwnText()
    {
        var view = ShotViewOptions.Defaults.SortBy(ShotSortKey.Name) with
        {
            Mode = ShotViewMode.List, RowSize = 90, MinRating = 2, Deep = true, Play = ShotPlayMode.Always, Grid = true,
            Hidden = new HashSet<string> { "Rating" }, InfoFields = new HashSet<string> { "bytes" },
        };
        // Writing the options to text and parsing it back must give an equal record; the 64 is the
        // row size used when the text has none.
        var back = ShotViewOptions.Parse(view.ToString(), 64);
        Assert.Equal(view, back);
        Assert.Equal(ShotViewMode.List, back.Mode);
        Assert.False(back.Descending);
    }

    [Fact]
    public void DamagedViewTextKeepsDefaults()
    {
        // Bad values are ignored one by one: an unknown mode and an unreadable size keep their
        // defaults, the empty kind list keeps every kind, the rating 9 is cut to 5, and the
        // unknown "junk" entry is skipped while sort=Bytes is still applied.
        var view = ShotViewOptions.Parse("mode=banana;size=abc;kinds=;min=9;junk;sort=Bytes", 40);
        Assert.Equal(ShotViewMode.Tiles, view.Mode);
        Assert.Equal(180, view.TileSize);
        // With no valid size in the text, the row size comes from the second argument.
        Assert.Equal(40, view.RowSize);
        Assert.True(view.Kinds.SetEquals(ShotViewOptions.KindNames));
        Assert.Equal(5, view.MinRating);
        Assert.Equal(ShotSortKey.Bytes, view.Sort);
    }

    [Fact]
    public void LastKindCannotBeTurnedOff()
    {
        var one = ShotViewOptions.Defaults.ToggleKind("video", false).ToggleKind("canvas", false);
        // With only "image" left, turning it off is refused and the very same instance is
        // returned.
        Assert.Same(one, one.ToggleKind("image", false));
    }

    [Fact]
    public void HiddenColumnsGetNoWidth()
    {
        var look = new ShotLook();
        look.Apply(ShotViewOptions.Defaults with { Hidden = new HashSet<string> { "date" } });
        // A hidden column gets width 0, while the others keep their default widths.
        Assert.Equal(0, look.Columns["date"]);
        Assert.Equal(70, look.Columns["kind"]);
    }

    [Fact]
    public void ScrubSettingRidesOnTheViewText()
    {
        // The scrub flag is stored inside the view text; text without it reads as true.
        Assert.False(ScrubSetting.Read(ScrubSetting.With("mode=list", false)));
        Assert.True(ScrubSetting.Read("mode=list"));
    }

    [Fact]
    public void FlattenShowsOnlyOpenFoldersWithSubfoldersBeforeFiles()
    {
        Touch("a/1.png");
        Touch("a/sub/2.png");
        Touch("b/3.png");
        var scan = Scan();
        var state = new LibraryState(_dir);
        // Gives each folder the scanned files that sit directly in it.
        List<FileInfo> Files(FolderNode n) => scan.Files.Where(f => f.DirectoryName == n.FullPath).ToList();

        var closed = FolderRows.Flatten(scan.Tree, state, Files, new TreeViewOptions(), null);
        // With every folder closed, only the root and its direct children appear.
        Assert.Equal(["", "a", "b"], closed.Select(r => r.Node.Relative));

        state.SetOpen("a", true);
        var open = FolderRows.Flatten(scan.Tree, state, Files, new TreeViewOptions(), null);
        // Opening "a" lists its subfolder before its own file, and "b" stays closed.
        Assert.Equal(["", "a", "a/sub", "1.png", "b"], open.Select(r => r.File?.Name ?? r.Node.Relative));
        // 1.png sits under "a", which is under the root, so its depth is 2.
        Assert.Equal(2, open[3].Depth);
        Assert.True(open[1].Open);
    }

    [Fact]
    public void PlacedFilesKeepTheirHandOrder()
    {
        var files = new[] { Touch("d/a.png"), Touch("d/b.png"), Touch("d/c.png") }.Select(p => new FileInfo(p)).ToList();
        var scan = Scan();
        var state = new LibraryState(_dir);
        var dir = scan.Find("d")!;

        // Places c.png before a.png; false appears to choose "before", since c.png ends up ahead
        // of a.png.
        FolderRows.Place(dir, state, ["c.png"], "a.png", false, files);

        files.Sort(FolderRows.HandOrder(dir, state));
        // The placed order holds, and b.png, which has no place, comes after the placed files.
        Assert.Equal(["c.png", "a.png", "b.png"], files.Select(f => f.Name));
    }

    [Fact]
    public void NaturalOrderComparesNumbersByValue()
    {
        string[] names = ["shot 10.png", "shot 2.png", "Shot 1.png"];
        // Digit runs compare by value, so 2 sorts before 10, and letter case does not decide the
        // order.
        Assert.Equal(["Shot 1.png", "shot 2.png", "shot 10.png"], names.Order(NaturalComparer.Instance));
        Assert.True(NaturalComparer.Instance.Compare("2", "10") < 0);
    }

    [Fact]
    public void MasonryFillsColumnsAndStacksOnTheShortest()
    {
        // 308 pixels fit three 100-pixel columns with two 4-pixel gaps (3 × 100 + 2 × 4 = 308).
        var layout = MasonryLayout.For([1, 2, 1, 1], width: 308, cell: 100, gap: 4, caption: 0);
        Assert.Equal(3, layout.Columns);
        Assert.Equal(100, layout[0].Width);
        // The second ratio is 2, so the item is 100 / 2 = 50 high.
        Assert.Equal(50, layout[1].Height);
        // After the first three items the columns end at 100, 50 and 100, plus gaps 104, 54 and
        // 104; the fourth item stacks on the shortest, column 1, at left 100 + 4 = 104 and top 50
        // + 4 = 54.
        Assert.Equal((104, 54), (layout[3].Left, layout[3].Top));
        // From item 1, a step with +1 lands on item 3, stacked below it in the same column.
        Assert.Equal(3, layout.Step(1, 0, 1));
        // A step with -1 has nothing above item 1, so it stays at 1.
        Assert.Equal(1, layout.Step(1, 0, -1));
    }

    [Fact]
    public void ThumbMetaIsNotedAndReadBack()
    {
        var key = ThumbCache.Key(Path.Combine(_dir, "a.png"), 10, DateTime.UtcNow);
        var cache = new ThumbCache(_dir);
        cache.Note(key, new ThumbCache.Meta(640, 480, true));
        // A malformed line appended to the metadata file must be skipped on load, without losing
        // the earlier entry.
        File.AppendAllText(Path.Combine(_dir, ThumbCache.FolderName, "meta.txt"), "broken line\n");

        var again = new ThumbCache(_dir);
        again.Load();
        Assert.Equal(new ThumbCache.Meta(640, 480, true), again.Find(key));
    }

    [Fact]
    public void FoldChainFollowsTheNewestFolder()
    {
        var old = Touch("2024/01/a.png");
        // Makes 2024/01 the older folder, so the chain should follow 2024/02.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-9));
        Touch("2024/02/b.png");
        var scan = Scan();
        var chain = FolderRows.FoldChain(scan.Tree, new LibraryState(_dir),
            n => scan.Files.Where(f => f.DirectoryName == n.FullPath).ToList(), new TreeViewOptions());
        Assert.Equal(["2024", "2024/02"], chain.Select(n => n.Relative));
        Assert.Equal(0, ExplorerLook.NextFoldDepth(2, 2, false));
        Assert.Equal(2, ExplorerLook.NextFoldDepth(2, 1, false));
    }
}
