/*
 * Exercises the document side of the editor: ShotSession undo history and layer commands, the
 * ShotLayers and ShotEdits scene transforms, storing a scene inside a PNG or a board file, and the
 * workspace, recovery and path-choosing helpers. Each test instance owns a fresh temp folder that
 * Dispose deletes with everything in it. Boards and kept sessions go through static ShotBoards and
 * ShotWorkspace calls, so the tests that make them call Forget before they end.
 */
using System.Collections.Immutable;

namespace Axi.Tests;

public sealed class DocumentTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("axi-doc-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// TakeId hands back both the scene with its counter advanced and the new id, so the first
    /// rectangle on an empty scene is e1 and the next e2; layer puts the rectangle into a named
    /// layer.
    /// </summary>
    static ShotScene WithRect(ShotScene scene, string? layer = null)
    {
        var (next, id) = scene.TakeId();
        return next with { Elements = next.Elements.Add(new ShotElement { Id = id, Kind = ShotKind.Rectangle, X = 1, Y = 2, Width = 30, Height = 20, Layer = layer }) };
    }

    static string Json(ShotScene scene) => System.Text.Encoding.UTF8.GetString(ShotJson.Scene(scene));

    [Fact]
    public void UndoAndRedoAnEdit()
    {
        var session = new ShotSession(ShotScene.Empty(10, 10), null, null);
        var start = session.Scene;
        session.Do(s => WithRect(s));
        var edited = session.Scene;

        session.Undo();
        // Undo hands back the very scene instance from before the edit, and returning to it clears
        // Dirty.
        Assert.Same(start, session.Scene);
        Assert.False(session.Dirty);
        Assert.True(session.CanRedo);

        session.Redo();
        Assert.Same(edited, session.Scene);
        Assert.True(session.Dirty);
    }

    [Fact]
    public void LiveEditsBecomeOneStepOnCommit()
    {
        var session = new ShotSession(ShotScene.Empty(10, 10), null, null);
        var start = session.Scene;
        // Live edits are held until Commit, which folds both rectangles into a single undo step
        // back to the empty scene.
        session.Do(s => WithRect(s), ShotCapture.Live);
        session.Do(s => WithRect(s), ShotCapture.Live);
        session.Commit();

        session.Undo();
        Assert.Same(start, session.Scene);
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void GroupThenUngroupLayers()
    {
        var session = new ShotSession(WithRect(WithRect(WithRect(ShotScene.Empty(10, 10)))), null, null);
        session.Select(["e1", "e2"]);
        session.GroupLayers();
        // Grouping gives both selected rectangles the new group id g1 and leaves the third alone;
        // ungrouping from one member then clears the whole group.
        Assert.Equal(["g1", "g1"], session.Scene.Elements.Take(2).Select(e => e.GroupIds.Single()));
        Assert.True(session.Scene.Elements[2].GroupIds.IsEmpty);

        session.Select(["e1"]);
        session.UngroupLayers();
        Assert.All(session.Scene.Elements, e => Assert.True(e.GroupIds.IsEmpty));
    }

    [Fact]
    public void RemovingAGroupTakesEveryLayerInItInOneStep()
    {
        // By nesting, the ids are e1, e2, then e3 placed in layer e1, then e4 on top; after e1 and
        // e3 are grouped, a single RemoveLayer leaves only e4, and one Undo restores the grouped
        // scene.
        var session = new ShotSession(WithRect(WithRect(WithRect(WithRect(ShotScene.Empty(10, 10)), layer: "e1"))), null, null);
        session.Select(["e1", "e3"]);
        session.GroupLayers();
        var grouped = session.Scene;

        session.RemoveLayer();
        Assert.Equal(["e4"], session.Scene.Elements.Select(e => e.Id));
        session.Undo();
        Assert.Same(grouped, session.Scene);
    }

    [Fact]
    public void MergeDownJoinsTheLayerBelowAndKeepsPaintOrder()
    {
        var scene = WithRect(WithRect(WithRect(ShotScene.Empty(10, 10)), layer: "e1"));
        // Layers are listed top first, e3 then e1; merging e3 down into e1 leaves one layer while
        // element order stays e1, e2, e3.
        Assert.Equal(["e3", "e1"], ShotLayers.List(scene).Select(l => l.Name));

        var merged = ShotLayers.Merge(scene, ["e3"], "e1");
        Assert.Equal(["e1"], ShotLayers.List(merged).Select(l => l.Name));
        Assert.Equal(["e1", "e2", "e3"], merged.Elements.Select(e => e.Id));
    }

    [Fact]
    public void MergeDownSkipsLockedOrHiddenLayers()
    {
        var scene = ShotScene.Empty(10, 10) with { Elements = [new ShotElement { Id = "a", Kind = ShotKind.Rectangle }, new ShotElement { Id = "b", Kind = ShotKind.Rectangle }] };
        // a is below b in Elements, so b merges down onto a; a has nothing under it, and a locked
        // target or a hidden source blocks the pair.
        Assert.Equal(("b", "a"), ShotLayers.MergeDownPair(scene, new HashSet<string> { "b" }));
        Assert.Null(ShotLayers.MergeDownPair(scene, new HashSet<string> { "a" }));
        var locked = scene with { Elements = [scene.Elements[0] with { Locked = true }, scene.Elements[1]] };
        Assert.Null(ShotLayers.MergeDownPair(locked, new HashSet<string> { "b" }));
        var hidden = scene with { Elements = [scene.Elements[0], scene.Elements[1] with { Hidden = true }] };
        Assert.Null(ShotLayers.MergeDownPair(hidden, new HashSet<string> { "b" }));
    }

    [Fact]
    public void LayerTogglesHideOrLockTheWholeLayer()
    {
        var scene = WithRect(WithRect(WithRect(ShotScene.Empty(10, 10)), layer: "e1"));
        var partly = ShotEdits.Replace(scene, [scene.Elements[0] with { Hidden = true, Locked = true }]);
        string[] layer = ["e1", "e2"];

        // On the partly hidden layer one toggle hides every listed element and a second shows them
        // all, while e3, left out of the list, is never touched. Locking goes the other way: the
        // partly locked layer toggles to fully unlocked, an unlocked one to fully locked.
        var hidden = ShotEdits.ToggleHidden(partly, layer);
        Assert.Equal([true, true, false], hidden.Elements.Select(e => e.Hidden));
        Assert.All(ShotEdits.ToggleHidden(hidden, layer).Elements, e => Assert.False(e.Hidden));
        Assert.All(ShotEdits.ToggleLock(partly, layer).Elements, e => Assert.False(e.Locked));
        Assert.Equal([true, true, false], ShotEdits.ToggleLock(scene, layer).Elements.Select(e => e.Locked));
    }

    [Fact]
    public void BaseToLayerTakesTheBaseAdjustmentsAlong()
    {
        ShotAdjustLayer[] stack = [new(new(ShotAdjustKind.Invert))];
        var scene = WithRect(ShotScene.Empty(4, 3)) with { BaseAdjustments = stack };
        // The base adjustment stack moves onto the new bottom element as the same array instance,
        // and the scene's own stack is left empty.
        var (moved, id) = ShotEdits.BaseToLayer(scene, PngChunks.Blank(4, 3), PngChunks.Blank(4, 3));

        Assert.Equal(id, moved.Elements[0].Id);
        Assert.Same(stack, moved.Elements[0].Adjustments);
        Assert.Empty(moved.BaseAdjustments);
    }

    [Fact]
    public void EmbedThenExtractGivesTheSceneAndBaseBack()
    {
        var basePng = PngChunks.Blank(4, 3);
        var (scene, _) = ShotEdits.AddImage(WithRect(ShotScene.Empty(4, 3)), ShotImageFile.Create(PngChunks.Blank(2, 2), "image/png", 2, 2), new(0, 0, 2, 2));
        using var stream = new MemoryStream();
        // The scene, which now also carries an image file, is written into the PNG stream with a
        // separate base PNG; Extract must return both unchanged and report no problems.
        ShotFile.EmbedTo(stream, PngChunks.Blank(4, 3), scene, basePng);

        var back = ShotFile.Extract(stream.ToArray())!;
        Assert.Empty(back.Problems);
        Assert.Equal(basePng, back.BasePng);
        Assert.Equal(Json(scene), Json(back.Scene!));
        Assert.Equal(scene.Files.Keys, back.Scene!.Files.Keys);
    }

    [Fact]
    public void AdjustmentsAreSavedWithTheScene()
    {
        var curve = new ShotAdjustment(ShotAdjustKind.Curves) { Amount = 40, Curves = [[(0, 0), (90, 140), (255, 255)], [(0, 0), (255, 255)], [(0, 0), (255, 255)], [(0, 0), (255, 255)]] };
        var scene = ShotScene.Empty(4, 4) with { BaseAdjustments = [new ShotAdjustLayer(curve, Hidden: true)] };
        var back = ShotJson.Read(ShotJson.Scene(scene), []).BaseAdjustments.Single();
        Assert.True(back.Hidden);
        Assert.Equal(40, back.Amount);
        Assert.Equal([(0, 0), (90, 140), (255, 255)], back.Value.Curves[0]);
    }

    [Fact]
    public void UnknownElementValuesAreKeptThroughASave()
    {
        var json = """{"BaseWidth":4,"BaseHeight":4,"Elements":[{"Id":"e1","Kind":"Rectangle","layerName":"하늘","future":3}]}"""u8;
        // Keys the reader does not know, such as layerName and future, are held in Extra and
        // written back, so they survive a read, write, read cycle.
        var back = ShotJson.Read(ShotJson.Scene(ShotJson.Read(json, [])), []).Elements.Single();
        Assert.Equal("하늘", back.Extra!["layerName"].GetString());
        Assert.Equal(3, back.Extra["future"].GetInt32());
    }

    [Fact]
    public void DamagedChunkIsReportedAndStillOurs()
    {
        using var stream = new MemoryStream();
        ShotFile.EmbedTo(stream, PngChunks.Blank(4, 3), WithRect(ShotScene.Empty(4, 3)), PngChunks.Blank(4, 3));
        var bytes = stream.ToArray();
        // Reading the bytes as ASCII finds the axSc chunk type; the four type bytes come first, so
        // 6 past it is the third byte of that chunk's data, and flipping it corrupts the stored
        // scene while the chunk keeps our type.
        var at = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("axSc", StringComparison.Ordinal);
        bytes[at + 6] ^= 0xFF;

        var back = ShotFile.Extract(bytes)!;
        // The damage shows up as Problems and an empty scene, yet HasOurChunks still tells the
        // file apart from a plain PNG.
        Assert.NotEmpty(back.Problems);
        Assert.Empty(back.Scene!.Elements);
        Assert.True(ShotFile.HasOurChunks(bytes));
        Assert.False(ShotFile.HasOurChunks(PngChunks.Blank(4, 3)));
    }

    [Fact]
    public void BoardSavesLoadsBackAndIsToldFromPng()
    {
        var board = ShotBoards.Create(_dir);
        board.Do(s => WithRect(s));
        // Save reports failure through its bool and the problem text, which doubles as the
        // assertion message.
        Assert.True(ShotBoards.Save(board, out var problem), problem);
        Assert.False(board.Dirty);

        var (read, error) = ShotBoards.Load(board.Path!);
        Assert.Null(error);
        Assert.True(read!.Scene.IsBoard);
        Assert.Single(read.Scene.Elements);

        var png = Path.Combine(_dir, "그림.png");
        File.WriteAllBytes(png, PngChunks.Blank(2, 2));
        Assert.True(ShotBoards.IsBoardFile(board.Path));
        Assert.False(ShotBoards.IsBoardFile(png));
        ShotBoards.Forget(board.Path!);
    }

    [Fact]
    public void TwoNewBoardsBeforeAnySaveGetTwoNames()
    {
        var first = ShotBoards.Create(_dir);
        var second = ShotBoards.Create(_dir);
        // Neither board has been saved, so no file exists yet, and still the two get different
        // paths.
        Assert.NotEqual(first.Path, second.Path);
        ShotBoards.Forget(first.Path!);
        ShotBoards.Forget(second.Path!);
    }

    [Fact]
    public void BoardChangedOnDiskIsSavedAsACopy()
    {
        var board = ShotBoards.Create(_dir);
        board.Do(s => WithRect(s));
        ShotBoards.Save(board, out _);
        var original = board.Path!;
        // The file is overwritten outside the session; the next Save must go to a new path and
        // leave these bytes in place.
        File.WriteAllText(original, "{\"format\":\"axb\",\"version\":1,\"scene\":{}}  ");

        board.Do(s => WithRect(s));
        Assert.True(ShotBoards.Save(board, out _));
        Assert.NotEqual(original, board.Path);
        Assert.StartsWith("{\"format\":\"axb\",\"version\":1,\"scene\":{}}", File.ReadAllText(original));
        ShotBoards.Forget(board.Path!);
    }

    [Fact]
    public void LegacyBoardPngIsTakenUpAsAnAxbBesideIt()
    {
        var png = Path.Combine(_dir, "보드 2024-01-02 0304.png");
        using (var stream = File.Create(png)) ShotFile.EmbedTo(stream, PngChunks.Blank(2, 2), WithRect(ShotScene.Board()), null);

        var (read, error) = ShotBoards.Load(png);
        Assert.Null(error);
        var board = ShotBoards.Adopt(read!, null);
        // Adopt writes an .axb beside the PNG, and a second Adopt of the same read returns the
        // board it already made.
        Assert.Equal(Path.ChangeExtension(png, ".axb"), board.Path);
        Assert.Single(ShotBoards.Load(board.Path!).Item1!.Scene.Elements);
        Assert.Same(board, ShotBoards.Adopt(read!, null));
        ShotBoards.Forget(board.Path!);
    }

    [Fact]
    public void WriteAtomicWithoutReplaceRefusesAnExistingFile()
    {
        var target = Path.Combine(_dir, "a.png");
        File.WriteAllBytes(target, [1]);
        // With replace false an existing target makes WriteAtomic throw, keeps its single byte,
        // and leaves no other file in the folder.
        Assert.Throws<IOException>(() => ShotFile.WriteAtomic(target, [2], replace: false));
        Assert.Equal([1], File.ReadAllBytes(target));
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void WriteAtomicMakesAMissingFolder()
    {
        var target = Path.Combine(_dir, "2026-12-10", "a.png");
        // The dated subfolder does not exist yet; WriteAtomic creates it before writing.
        ShotFile.WriteAtomic(target, [1], replace: true);
        Assert.Equal([1], File.ReadAllBytes(target));
    }

    [Fact]
    public void RecoveryIsWrittenAndFoundByPending()
    {
        var recovery = new ShotRecovery(Path.Combine(_dir, "recovery"));
        var image = Path.Combine(_dir, "shot.png");
        var session = new ShotSession(ShotScene.Empty(4, 3), PngChunks.Blank(4, 3), image);
        session.Do(s => WithRect(s));
        recovery.Schedule(session);
        // Schedule only queues the session; TryFlushAll writes it, after which Pending lists one
        // entry pointing back at the image along with its base and scene files.
        Assert.True(recovery.TryFlushAll());

        var entry = Assert.Single(recovery.Pending());
        Assert.Equal(image, entry.ImagePath);
        Assert.True(File.Exists(entry.BasePath));
        Assert.Contains("Rectangle", File.ReadAllText(entry.ScenePath));
    }

    [Fact]
    public void DiscardBeforeAnyRecoveryReportsNoFailure()
    {
        var recovery = new ShotRecovery(Path.Combine(_dir, "none"));
        List<Exception> failed = [];
        recovery.Failed += failed.Add;
        // Nothing was ever written under this recovery folder, and discarding must not raise
        // Failed for that.
        recovery.Discard(Path.Combine(_dir, "shot.png"));
        Assert.Empty(failed);
    }

    [Fact]
    public void CropPathIsANewFileBesideTheOriginal()
    {
        var original = Path.Combine(_dir, "shot.png");
        File.WriteAllBytes(original, [1]);
        File.WriteAllBytes(Path.Combine(_dir, "shot_crop.png"), [2]);
        // shot_crop.png is taken, so the next free name gets the (2) suffix.
        Assert.Equal(Path.Combine(_dir, "shot_crop (2).png"), ShotFile.CropPath(original));
    }

    [Fact]
    public void JpgIsSavedToThePngBesideItUnlessThatPngIsAnotherPicture()
    {
        var jpg = Path.Combine(_dir, "shot.jpg");
        var png = Path.Combine(_dir, "shot.png");
        File.WriteAllBytes(png, PngChunks.Blank(2, 2));
        // The PNG beside the JPG is an unrelated picture here, so saving picks shot (2).png; once
        // that PNG carries our chunks it becomes the save target itself.
        Assert.Equal(Path.Combine(_dir, "shot (2).png"), ShotFile.SavePath(jpg));
        using (var stream = File.Create(png)) ShotFile.EmbedTo(stream, PngChunks.Blank(2, 2), ShotScene.Empty(2, 2), null);
        Assert.Equal(png, ShotFile.SavePath(jpg));
    }

    [Fact]
    public void SessionsFollowAMovedFolder()
    {
        var from = Path.Combine(_dir, "old");
        var session = new ShotSession(ShotScene.Empty(1, 1), null, Path.Combine(from, "a.png"));
        ShotWorkspace.Keep(session);
        // Moved rewrites the kept session's path from the old folder to the new one; Find then
        // answers for the new path and not the old.
        ShotWorkspace.Moved(from, Path.Combine(_dir, "new"));

        Assert.Equal(Path.Combine(_dir, "new", "a.png"), session.Path);
        Assert.Same(session, ShotWorkspace.Find(session.Path));
        Assert.Null(ShotWorkspace.Find(Path.Combine(from, "a.png")));
        ShotWorkspace.Forget(session.Path!);
    }

    [Fact]
    public void QuitListsUnsavedPicturesButNotBoardsAndDiscardsThem()
    {
        var picture = new ShotSession(ShotScene.Empty(4, 3), PngChunks.Blank(4, 3), Path.Combine(_dir, "shot.png"));
        picture.Do(s => WithRect(s));
        ShotWorkspace.Keep(picture);
        var board = ShotBoards.Create(_dir);
        board.Do(s => WithRect(s));

        // Both sessions are dirty, but only the picture counts as unsaved; DiscardUnsaved clears
        // its Dirty flag and drops it from the workspace.
        Assert.Contains(picture, ShotWorkspace.Unsaved);
        Assert.DoesNotContain(board, ShotWorkspace.Unsaved);
        ShotWorkspace.DiscardUnsaved();
        Assert.False(picture.Dirty);
        Assert.Null(ShotWorkspace.Find(picture.Path));
        ShotBoards.Forget(board.Path!);
    }
}
