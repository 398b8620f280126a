/*
 * Exercises the file operations of LibraryFiles, the error wording of FileErrors, recycle-bin
 * record reading and the parsing and saving of web drops, all against a throwaway folder. Each
 * test builds its files with Touch, calls the code once or twice, then checks both the returned
 * values and what is left on disk. Move and copy calls return one result per source, carrying
 * either a destination or an error, so the tests can check refusals without catching exceptions.
 */
using System.Text;

namespace Axi.Tests;

public sealed class FilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty temporary
    /// folder, and Dispose deletes it with everything inside.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("axi-files-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates any missing parent folders, writes the relative path as the file's text and returns
    /// the full path.
    /// </summary>
    string Touch(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, relative);
        return path;
    }

    [Fact]
    public void InsideNeedsAWholeFolderName()
    {
        var a = Path.Combine(_dir, "a");
        Assert.True(LibraryFiles.Inside(a, Path.Combine(a, "x.png")));
        Assert.True(LibraryFiles.Inside(a, a + Path.DirectorySeparatorChar));
        // A sibling folder "ab" starts with the same characters as "a", but it is not inside "a",
        // because the match must end on a separator.
        Assert.False(LibraryFiles.Inside(a, Path.Combine(_dir, "ab", "x.png")));
        // A null path is reported as outside, not thrown.
        Assert.False(LibraryFiles.Inside(a, null));
    }

    [Fact]
    public void FreeNameSkipsTakenNumbers()
    {
        Touch("a.png");
        Touch("a (2).png");
        // "a.png" and "a (2).png" both exist, so numbering skips to 3.
        Assert.Equal(Path.Combine(_dir, "a (3).png"), LibraryFiles.FreePath(_dir, "a.png"));
        LibraryFiles.MakeFolder(_dir, "새 폴더");
        // Folders follow the same numbering: the second folder with the same name becomes " (2)".
        Assert.Equal(Path.Combine(_dir, "새 폴더 (2)"), LibraryFiles.MakeFolder(_dir, "새 폴더"));
    }

    [Fact]
    public void RenameKeepsTheExtensionAndRefusesBadNames()
    {
        var from = Touch("a.png");
        // The new name is trimmed and the original extension is added back, so " b " turns a.png
        // into b.png.
        Assert.Equal(Path.Combine(_dir, "b.png"), LibraryFiles.Rename(from, " b "));
        // A name with a colon and an empty name are both refused with ArgumentException.
        foreach (var bad in new[] { "x:y", "" })
            Assert.Throws<ArgumentException>(() => LibraryFiles.Rename(Path.Combine(_dir, "b.png"), bad));
        Touch("c.png");
        // Renaming onto an existing c.png throws instead of numbering the name.
        Assert.Throws<IOException>(() => LibraryFiles.Rename(Path.Combine(_dir, "b.png"), "c"));
    }

    [Fact]
    public void MoveIntoAClashKeepsBothOrFails()
    {
        var one = Touch(Path.Combine("from", "a.png"));
        var two = Touch(Path.Combine("from2", "a.png"));
        Touch(Path.Combine("to", "a.png"));
        var to = Path.Combine(_dir, "to");

        // With the keep-both flag false, a clash returns a result with no destination and an error
        // text, and the source file stays where it was.
        var refused = LibraryFiles.MoveInto([one], to, false, null, CancellationToken.None).Single();
        Assert.Null(refused.To);
        Assert.Contains("같은 이름", refused.Error);
        Assert.True(File.Exists(one));

        var kept = LibraryFiles.MoveInto([one, two], to, true, null, CancellationToken.None);
        // With the flag true, both files are kept: "a.png" is taken, so the first mover gets (2)
        // and the second, seeing (2) now taken, gets (3).
        Assert.Equal([Path.Combine(to, "a (2).png"), Path.Combine(to, "a (3).png")], kept.Select(k => k.To));
        Assert.False(File.Exists(one));
    }

    [Fact]
    public void MoveIntoRefusesAFolderIntoItselfAndSkipsItsOwnFolder()
    {
        var folder = Path.Combine(_dir, "f");
        var file = Touch(Path.Combine("f", "x.png"));
        var inner = Path.Combine(folder, "inner");
        Directory.CreateDirectory(inner);
        // Moving a folder into its own subfolder comes back as an error result, not an exception.
        Assert.NotNull(LibraryFiles.MoveInto([folder], inner, true, null, CancellationToken.None).Single().Error);
        // A file that is already in the target folder produces no result at all.
        Assert.Empty(LibraryFiles.MoveInto([file], folder, true, null, CancellationToken.None));
    }

    [Fact]
    public void CopyIntoCopiesFoldersAndStopsWhenCancelled()
    {
        Touch(Path.Combine("src", "deep", "x.png"));
        var done = LibraryFiles.CopyInto([Path.Combine(_dir, "src")], Path.Combine(_dir, "dst"), null, CancellationToken.None);
        // The copied folder keeps its own name and its nested structure under the destination.
        Assert.True(File.Exists(Path.Combine(_dir, "dst", "src", "deep", "x.png")));
        Assert.Single(done);
        // An already-cancelled token stops the copy before any item is done, so the result list is
        // empty.
        Assert.Empty(LibraryFiles.CopyInto([Path.Combine(_dir, "src")], _dir, null, new CancellationToken(true)));
    }

    [Fact]
    public void FailedFolderCopyLeavesNoHalfCopy()
    {
        Touch(Path.Combine("src", "a.png"));
        // The link points at a file that does not exist, so copying it fails partway through the
        // folder.
        File.CreateSymbolicLink(Path.Combine(_dir, "src", "gone.png"), Path.Combine(_dir, "nowhere.png"));
        Assert.NotNull(LibraryFiles.CopyInto([Path.Combine(_dir, "src")], Path.Combine(_dir, "dst"), null, CancellationToken.None).Single().Error);
        // After that failure the partly written copy of src is removed.
        Assert.False(Directory.Exists(Path.Combine(_dir, "dst", "src")));
    }

    [Fact]
    public void MoveToUndoesAFolderMove()
    {
        var file = Touch(Path.Combine("m", "x.png"));
        var from = Path.Combine(_dir, "m");
        var to = Path.Combine(_dir, "n");
        LibraryFiles.MoveTo(from, to);
        // Moving back to the original path restores the folder with its contents.
        LibraryFiles.MoveTo(to, from);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void PastedPictureGetsATimeName()
    {
        var when = new DateTime(2026, 1, 2, 3, 4, 5);
        var first = LibraryFiles.WritePasted([1, 2], _dir, when);
        // The name is built from a fixed prefix and the given time, written as date plus hours,
        // minutes and seconds with no separators.
        Assert.Equal("붙여넣기 2026-01-02 030405.png", Path.GetFileName(first));
    }

    [Theory]
    [InlineData(0x80070020, "다른 프로그램")]
    [InlineData(0x80070005, "권한")]
    [InlineData(0x80070070, "디스크 공간")]
    [InlineData(0x800700B7, "같은 이름")]
    public void DescribeReadsTheWindowsErrorCode(uint code, string words) =>
        Assert.Contains(words, EVRARO.FileErrors.Describe(new IOException("x", unchecked((int)code))));

    [Fact]
    public void DescribeNamesEachKind()
    {
        Assert.Contains("찾지 못했", EVRARO.FileErrors.Describe(new FileNotFoundException()));
        Assert.Contains("너무 깁니다", EVRARO.FileErrors.Describe(new PathTooLongException()));
        Assert.Contains("권한", EVRARO.FileErrors.Describe(new UnauthorizedAccessException()));
        // An IOException whose code matches no known case falls back to its own message,
        // unchanged.
        Assert.Equal("뜻밖", EVRARO.FileErrors.Describe(new IOException("뜻밖")));
    }

    [Fact]
    public void RecycleInfoGivesTheOriginalPath()
    {
        var path = @"C:\사진\a.png";
        var name = Encoding.Unicode.GetBytes(path + "\0");
        // The record is three 8-byte values (the last one the deletion time as a UTC file time),
        // then a 4-byte length in UTF-16 characters (including the terminating null), then the
        // UTF-16 name.
        byte[] info = [.. BitConverter.GetBytes(2L), .. BitConverter.GetBytes(10L), .. BitConverter.GetBytes(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()), .. BitConverter.GetBytes(name.Length / 2), .. name];
        Assert.Equal((path, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)), RecycleBin.ReadInfo(info));
        // Input too short for the header gives null.
        Assert.Null(RecycleBin.ReadInfo([1, 2, 3]));
        // Keeps the first 24 header bytes but sets the length to -1, which must be rejected rather
        // than read.
        Assert.Null(RecycleBin.ReadInfo([.. info[..24], .. BitConverter.GetBytes(-1), .. name]));
    }

    [Fact]
    public void WebDropFindsPicturesAndVideoPages()
    {
        // The entity-escaped ampersand in the src attribute is decoded to a plain ampersand in the
        // found image address.
        var linked = EVRARO.WebDrop.Parse("https://example.com/post/1", "<a><img alt=x src=\"https://cdn.example.com/p.jpg?a=1&amp;b=2\"></a>")!;
        Assert.Equal(["https://cdn.example.com/p.jpg?a=1&b=2"], linked.Images);
        Assert.Null(linked.Page);
        Assert.Equal("https://youtu.be/dQw4w9WgXcQ", EVRARO.WebDrop.Parse("https://youtu.be/dQw4w9WgXcQ", null)!.Page);
        // The video id is found even when "v" is not the first query parameter.
        Assert.Equal("dQw4w9WgXcQ", EVRARO.WebDrop.YouTubeId("https://www.youtube.com/watch?t=3&v=dQw4w9WgXcQ"));
        // Plain text that is not an address gives null.
        Assert.Null(EVRARO.WebDrop.Parse("그냥 글", null));
    }

    [Fact]
    public async Task WebDropSavesADataUrl()
    {
        var drop = EVRARO.WebDrop.Parse("data:image/png;base64," + Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 1]), null)!;
        var path = await drop.SaveImageAsync(_dir, CancellationToken.None);
        Assert.EndsWith(".png", path);
        // The saved file holds exactly the five decoded bytes.
        Assert.Equal(5, new FileInfo(path).Length);
        // This payload is valid base64 but is still refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => EVRARO.WebDrop.Parse("data:image/png;base64,AAAA", null)!.SaveImageAsync(_dir, CancellationToken.None));
        // This payload is not valid base64 and is also refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => EVRARO.WebDrop.Parse("data:image/png;base64,***", null)!.SaveImageAsync(_dir, CancellationToken.None));
    }
}
