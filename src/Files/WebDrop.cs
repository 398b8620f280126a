/*
 * Reads a browser drag or clipboard payload into a WebDrop, and moves a storage folder's contents
 * into a new folder after asking the user. From tries the URL formats in order of preference,
 * falls back to plain Unicode text, and passes that URL with any HTML fragment to Parse.
 * AskAndMove returns without moving when the source is missing or empty, when LibraryFiles.Inside
 * rejects the pair, or when the user declines. Otherwise it moves each top-level entry, deletes
 * the source only if it ended up empty with no failures, and reports the counts in the Result
 * note.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace EVRARO;

public sealed partial class WebDrop
{
    /// <summary>끌기·클립보드 데이터에서 브라우저의 그림·주소를 읽는다 — 없으면 null.</summary>
    public static WebDrop? From(IDataObject? data)
    {
        if (data is null) return null;
        string? Read(string format, Encoding encoding)
        {
            try
            {
                if (!data.GetDataPresent(format)) return null;
                // The format can arrive as a string or as a MemoryStream; stream bytes are decoded
                // with the given encoding, and trailing NULs are trimmed because clipboard text
                // buffers are null-terminated.
                return data.GetData(format) switch
                {
                    string text => text,
                    MemoryStream stream => encoding.GetString(stream.ToArray()).TrimEnd('\0'),
                    _ => null,
                };
            }
            catch (COMException) { return null; }
        }
        var url = Read("UniformResourceLocatorW", Encoding.Unicode) ?? Read("UniformResourceLocator", Encoding.Default) ?? Read(DataFormats.UnicodeText, Encoding.Unicode);
        return Parse(url, Read(DataFormats.Html, Encoding.UTF8));
    }
}

/// <summary>보관함을 통째로 다른 폴더로 옮긴다 — 묻고, 옮기고, 결과를 알린다.</summary>
public static class StorageMove
{
    public sealed record Result(bool Moved, string? Note);

    /// <summary>from 에 든 것을 to 로 옮길지 묻고 옮긴다. 옮기지 않으면 새 폴더만 쓴다(Moved = false).</summary>
    public static Result AskAndMove(Window owner, string? from, string to, string what)
    {
        // An empty source has nothing to move, so there is no prompt and no note.
        if (from is null || !Directory.Exists(from) || !Directory.EnumerateFileSystemEntries(from).Any()) return new(false, null);
        if (LibraryFiles.Inside(from, to)) return new(false, $"{what} 폴더 안으로는 옮길 수 없습니다 · 새 폴더만 씁니다");
        if (!AxMessage.Confirm(owner, $"있던 {what}도 옮길까요?", $"{from}\n→ {to}\n옮기지 않으면 새 폴더에서 비어 있는 채로 시작합니다.", "옮기기", "새 폴더만 쓰기"))
            return new(false, null);
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Directory.CreateDirectory(to);
            // The entries are snapshotted with ToList because moving them changes the folder while
            // it is being enumerated.
            var done = LibraryFiles.MoveInto(Directory.EnumerateFileSystemEntries(from).ToList(), to, true, null, CancellationToken.None);
            var failed = done.Where(d => d.Error != null).ToList();
            // Directory.Delete is non-recursive, so it is called only when every entry moved and
            // the folder is confirmed empty.
            if (failed.Count == 0 && !Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from);
            var note = $"{what} {done.Count - failed.Count}개를 옮겼습니다" + (failed.Count > 0 ? $" · {failed.Count}개 못 옮김 — {failed[0].Error}" : "");
            // Moved is true if at least one entry moved; for example, with 5 done and 2 failed the
            // result is Moved true, a count of 3, and the first failure's error.
            return new(done.Count > failed.Count, note);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, "옮기지 못했습니다 · " + FileErrors.Describe(ex));
        }
        finally { Mouse.OverrideCursor = null; }
    }
}
