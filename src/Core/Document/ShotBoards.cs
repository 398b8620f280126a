/*
 * Keeps open board sessions, reads and writes board files, and remembers view positions. Each
 * tracked session gets a debounced autosave timer, restarted on each change while the board is
 * dirty. When the timer fires, SaveAsync chains a write behind any earlier write to the same path.
 * Write compares the file's stamp with the one last seen. If the file changed outside, the scene
 * goes to a copy and the session follows that copy. Timer and worker results return to the
 * captured synchronization context through Post. The board list, timers, pending writes and views
 * share the _gate lock.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace EVRARO.Shot;

/// <summary>파일에서 읽은 보드 — 아직 세션으로 받지 않은 것.</summary>
public sealed record BoardRead(string Path, ShotScene Scene, (long, DateTime) Stamp, IReadOnlyList<string> Problems, bool Legacy);

/// <summary>보드를 보던 자리 — 가운데(장면 좌표), 배율, 보기 크기.</summary>
public sealed record BoardView(Vec2 Center, double Zoom, double Width, double Height);

/// <summary>보드(.axb) — 만들기, 읽기, 고친 뒤 2초면 저절로 저장, 밖에서 바뀌면 사본으로, 보던 자리 기억.</summary>
public static partial class ShotBoards
{
    /// <summary>
    /// Each change that leaves the board dirty pushes the save this many milliseconds further out.
    /// </summary>
    const int AutosaveMs = 2000;
    /// <summary>
    /// Serialize writes exactly these bytes first, which lets Load and IsBoardFile recognize a
    /// board from its opening bytes.
    /// </summary>
    static readonly byte[] Head = Encoding.UTF8.GetBytes("{\"format\":\"axb\"");
    /// <summary>
    /// Guards the board list, timers, pending writes, view cache, view timer and UI context.
    /// </summary>
    static readonly object _gate = new();
    static readonly List<ShotSession> _boards = [];
    static readonly Dictionary<ShotSession, Timer> _timers = [];
    /// <summary>
    /// Pending writes are keyed by full path, ignoring case, and each new write is chained after
    /// the last.
    /// </summary>
    static readonly Dictionary<string, Task> _writes = new(StringComparer.OrdinalIgnoreCase);
    static Dictionary<string, BoardView>? _views;
    /// <summary>
    /// The synchronization context is captured from the first thread that tracks a board.
    /// </summary>
    static SynchronizationContext? _ui;
    static Timer? _viewsTimer;

    /// <summary>보드 보기 자리를 적어 두는 파일.</summary>
    public static string ViewsFile { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AXI", "board-views.json");

    /// <summary>저장을 마쳤을 때(문제가 있으면 그 글).</summary>
    public static event Action<ShotSession, string?>? Saved;

    /// <summary>파일이 밖에서 바뀌어 옆의 사본으로 저장했을 때(사본 경로).</summary>
    public static event Action<ShotSession, string>? Diverted;

    /// <summary>저장하지 않은 보드가 있는지.</summary>
    public static bool AnyDirty
    {
        get { lock (_gate) return _boards.Any(b => b.Dirty); }
    }

    /// <summary>보드 파일인지 — .axb 는 내용이 보드일 때(없는 파일·이름만이면 이름으로), 옛 보드 PNG 는 담긴 장면으로 가립니다.</summary>
    public static bool IsBoardFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            if (string.Equals(Path.GetExtension(path), ".axb", StringComparison.OrdinalIgnoreCase))
            {
                // A missing .axb file counts as a board by its name alone.
                if (!File.Exists(path)) return true;
                using var file = File.OpenRead(path);
                var head = new byte[Head.Length];
                // Only the header's length is read; a shorter file is not a board.
                return file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length && head.AsSpan().SequenceEqual(Head);
            }
            // A legacy PNG counts only when its embedded scene is marked as a board.
            return IsLegacyBoard(path) && File.Exists(path) && ShotFile.Extract(File.ReadAllBytes(path))?.Scene is { IsBoard: true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>"보드 " 로 시작하는 PNG 이름 — 옛 판의 보드 파일.</summary>
    public static bool IsLegacyBoard(string? path) =>
        path is not null && Path.GetFileName(path).StartsWith("보드 ", StringComparison.Ordinal)
        && string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>있는 보드 파일만, 새로 고친 것부터.</summary>
    public static IEnumerable<FileInfo> Boards(IEnumerable<FileInfo> files) => files
        .Where(f => { f.Refresh(); return f.Exists && IsBoardFile(f.FullName); })
        .DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(f => f.LastWriteTimeUtc);

    /// <summary>폴더에 새 보드를 만듭니다(파일은 처음 저장할 때 씁니다).</summary>
    public static ShotSession Create(string folder)
    {
        // 아직 쓰지 않은 새 보드도 그 이름을 쥐고 있습니다.
        var path = LibraryFiles.FreePath(folder, $"보드 {DateTime.Now:yyyy-MM-dd HHmm}.axb", held: p => Opened(p) is not null);
        var board = new ShotSession(ShotScene.Board(), null, path);
        // No file is written yet; the path is reserved by the open session, which Create's
        // free-name check consults.
        Track(board);
        return board;
    }

    /// <summary>보드 파일을 읽습니다 — (읽은 것, 못 읽었으면 그 까닭).</summary>
    public static (BoardRead?, Exception?) Load(string path)
    {
        try
        {
            // The stamp is taken before reading so a later save can tell whether the file has
            // changed since.
            var stamp = ShotFile.Stamp(path);
            var bytes = File.ReadAllBytes(path);
            List<string> problems = [];
            if (PngChunks.IsPng(bytes))
            {
                // A PNG that does not carry a board scene is rejected.
                var legacy = ShotFile.Extract(bytes)?.Scene is { IsBoard: true } s ? s : throw new InvalidDataException("보드가 아닌 PNG 입니다");
                return (new(path, legacy, stamp, problems, true), null);
            }
            if (!bytes.AsSpan().StartsWith(Head)) throw new InvalidDataException("보드 파일이 아닙니다");
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // A missing files section reads as no files.
            var files = root.TryGetProperty("files", out var f) ? Encoding.UTF8.GetBytes(f.GetRawText()) : [];
            var scene = ShotJson.Read(Encoding.UTF8.GetBytes(root.GetProperty("scene").GetRawText()), files, problems);
            // IsBoard is forced on, whatever the stored scene says.
            return (new(path, scene with { IsBoard = true }, stamp, problems, false), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // Parse and shape errors are wrapped as InvalidDataException, while I/O and access
            // errors are returned as they are.
            return (null, ex is JsonException or KeyNotFoundException or InvalidOperationException ? new InvalidDataException("보드를 읽지 못했습니다", ex) : ex);
        }
    }

    /// <summary>지난번 보드(없거나 못 읽으면 폴더에서 가장 최근 보드)를 읽습니다. 아무것도 없으면 null.</summary>
    public static BoardRead? ReadCurrent(string? folder, string? last, List<string>? problems)
    {
        if (last is not null && File.Exists(last))
        {
            var (read, error) = Load(last);
            if (read is not null) return read;
            // A failed last board is reported and the search falls through to the folder.
            problems?.Add("지난 보드를 열지 못했습니다 · " + FileErrors.Describe(error!));
        }
        if (folder is null || !Directory.Exists(folder)) return null;
        // The newest files are tried first, and the first one that loads wins.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.axb").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            // The last board already failed above, so it is not tried again.
            if (last is not null && string.Equals(file.FullName, Path.GetFullPath(last), StringComparison.OrdinalIgnoreCase)) continue;
            if (Load(file.FullName) is (BoardRead read, _)) return read;
        }
        return null;
    }

    /// <summary>읽은 보드를 세션으로 받습니다 — 이미 열려 있으면 그 세션. 옛 보드 PNG 는 옆의 .axb 로 옮겨 저장합니다.</summary>
    public static ShotSession Adopt(BoardRead read, List<string>? problems)
    {
        // A board already open returns its session, and the read's problems are not added again.
        if (Opened(read.Path) is { } open) return open;
        problems?.AddRange(read.Problems);
        if (read.Legacy)
        {
            var moved = Path.ChangeExtension(read.Path, ".axb");
            if (Opened(moved) is { } kept) return kept;
            // An existing .axb beside the PNG that loads is adopted in place of a new conversion.
            if (File.Exists(moved) && Load(moved) is (BoardRead converted, _)) return Adopt(converted, problems);
            var board = new ShotSession(read.Scene, null, ShotFile.FreeName(Path.ChangeExtension(read.Path, ".axb"), ""));
            Track(board);
            // The converted board is saved at once, and only the new .axb is written.
            if (Save(board, out var problem)) problems?.Add("옛 보드를 " + Path.GetFileName(board.Path) + " 로 옮겼습니다 · 원본은 그대로");
            else problems?.Add("옛 보드를 .axb 로 옮기지 못했습니다 · " + problem);
            return board;
        }
        // The disk stamp lets Write detect later outside changes.
        var session = new ShotSession(read.Scene, null, read.Path) { DiskStamp = read.Stamp };
        Track(session);
        return session;
    }

    /// <summary>열린 보드, 없으면 지난번 보드, 그것도 없으면 새 보드.</summary>
    public static ShotSession CurrentOrNew(string folder, string? last = null, List<string>? problems = null)
    {
        // An already-open last board is returned without touching the disk.
        if (last is not null && Opened(last) is { } open) return open;
        var read = ReadCurrent(folder, last, problems);
        return read is null ? Create(folder) : Adopt(read, problems);
    }

    /// <summary>이미 세션으로 열린 보드.</summary>
    public static ShotSession? Opened(string path)
    {
        lock (_gate) return _boards.FirstOrDefault(b => b.Path is { } p && LibraryFiles.Same(p, path));
    }

    /// <summary>보드 파일이 사라졌을 때 — 세션과 자동 저장을 놓습니다.</summary>
    public static void Forget(string path)
    {
        lock (_gate)
        {
            // The matches are copied to a list first so they can be removed while looping.
            foreach (var board in _boards.Where(b => b.Path is { } p && LibraryFiles.Same(p, path)).ToList())
            {
                _boards.Remove(board);
                if (_timers.Remove(board, out var timer)) timer.Dispose();
            }
        }
        ShotWorkspace.Forget(path);
    }

    /// <summary>지금 저장합니다. 실패하면 false 와 그 까닭.</summary>
    public static bool Save(ShotSession board, out string? problem)
    {
        // Any pending autosave is cancelled so it does not race this save.
        StopTimer(board);
        // Waiting for queued writes to this path makes this write land after them.
        if (board.Path is { } path) WaitWrites(path);
        var scene = board.Scene;
        problem = Write(board, scene);
        Finish(board, scene, problem);
        return problem is null;
    }

    /// <summary>창을 막지 않고 저장합니다. 끝나면 Saved 가 알립니다.</summary>
    public static void SaveAsync(ShotSession board)
    {
        StopTimer(board);
        if (board.Path is not { } path) return;
        // The scene is captured now, so edits made during the write are not part of it.
        var scene = board.Scene;
        lock (_gate)
        {
            var key = Path.GetFullPath(path);
            var before = _writes.GetValueOrDefault(key) ?? Task.CompletedTask;
            // ContinueWith runs even when the earlier write failed, keeping writes to one file in
            // order.
            _writes[key] = before.ContinueWith(_ =>
            {
                var problem = Write(board, scene);
                // Finish runs on the UI context so the Saved handlers run there.
                Post(() => Finish(board, scene, problem));
            }, TaskScheduler.Default);
        }
    }

    /// <summary>이 경로에 쓰는 중인 것이 끝날 때까지 기다립니다.</summary>
    public static void WaitWrites(string? path)
    {
        if (path is null) return;
        Task? task;
        lock (_gate) task = _writes.GetValueOrDefault(Path.GetFullPath(path));
        task?.Wait();
    }

    /// <summary>쓰는 중인 것이 모두 끝날 때까지 기다립니다.</summary>
    public static void WaitAll()
    {
        Task[] tasks;
        lock (_gate) tasks = [.. _writes.Values];
        // Only writes queued before the snapshot are waited on.
        Task.WaitAll(tasks);
    }

    /// <summary>고친 보드를 모두 지금 저장합니다.</summary>
    public static void FlushAll()
    {
        // Queued writes finish first, then dirty boards are saved synchronously, then views are
        // written at once.
        WaitAll();
        List<ShotSession> dirty;
        lock (_gate) dirty = [.. _boards.Where(b => b.Dirty)];
        foreach (var board in dirty) Save(board, out _);
        WriteViews();
    }

    /// <summary>보드를 보던 자리.</summary>
    public static BoardView? ViewOf(ShotSession board)
    {
        if (board.Path is not { } path) return null;
        // Views are keyed by full path, ignoring case.
        lock (_gate) return Views().GetValueOrDefault(Path.GetFullPath(path));
    }

    /// <summary>보드를 보던 자리를 적어 둡니다(다음에 켜도).</summary>
    public static void RememberView(ShotSession? board, BoardView view)
    {
        if (board?.Path is not { } path) return;
        lock (_gate)
        {
            Views()[Path.GetFullPath(path)] = view;
            // 옮기고 키울 때마다 불리므로 파일에는 잠시 뒤 한 번 씁니다(FlushAll 은 바로).
            (_viewsTimer ??= new Timer(_ => WriteViews())).Change(1000, Timeout.Infinite);
        }
    }

    static void WriteViews()
    {
        try
        {
            lock (_gate)
            {
                // With no view timer, no view change is pending, so nothing is written.
                if (_viewsTimer is null) return;
                _viewsTimer.Dispose();
                _viewsTimer = null;
                Directory.CreateDirectory(Path.GetDirectoryName(ViewsFile)!);
                // The whole view dictionary is serialized while the lock is held.
                ShotFile.WriteAtomic(ViewsFile, JsonSerializer.SerializeToUtf8Bytes(Views()), replace: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>보드 파일의 내용 — 머리, 장면, 그림 파일.</summary>
    static byte[] Serialize(ShotScene scene)
    {
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it, which must happen before
        // stream.ToArray.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            // "format" must stay the first property for the Head check to match.
            w.WriteString("format", "axb");
            w.WriteNumber("version", 1);
            w.WritePropertyName("scene");
            JsonSerializer.Serialize(w, scene, ShotJson.Options);
            w.WritePropertyName("files");
            // Image files are stored as a separate array beside the scene.
            JsonSerializer.Serialize(w, scene.Files.Values.ToArray(), ShotJson.Options);
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    static void Track(ShotSession board)
    {
        lock (_gate)
        {
            // Post later uses this context to bring timer and worker results back.
            _ui ??= SynchronizationContext.Current;
            _boards.Add(board);
        }
        ShotWorkspace.Keep(board);
        board.Changed += _ =>
        {
            // Changes that leave the board clean do not schedule a save.
            if (!board.Dirty) return;
            lock (_gate)
            {
                // Boards already forgotten no longer autosave.
                if (!_boards.Contains(board)) return;
                // Restarting the existing timer debounces bursts of edits into one save, two
                // seconds after the last change.
                if (_timers.TryGetValue(board, out var timer)) timer.Change(AutosaveMs, Timeout.Infinite);
                else _timers[board] = new Timer(_ => Post(() => { if (board.Dirty) SaveAsync(board); }), null, AutosaveMs, Timeout.Infinite);
            }
        };
    }

    static void StopTimer(ShotSession board)
    {
        lock (_gate)
        {
            if (_timers.Remove(board, out var timer)) timer.Dispose();
        }
    }

    /// <summary>파일에 씁니다 — 읽은 뒤 밖에서 바뀌었으면 옆의 사본에 쓰고 세션이 그 사본을 따라갑니다. 문제가 없으면 null.</summary>
    static string? Write(ShotSession board, ShotScene scene)
    {
        if (board.Path is not { } path) return "보드 경로가 없습니다";
        try
        {
            var bytes = Serialize(scene);
            // A file counts as changed outside when it exists and either no stamp is known (a new
            // or converted board) or its stamp differs from the last one.
            var changed = File.Exists(path) && (board.DiskStamp is not { } known || ShotFile.Stamp(path) != known);
            var target = changed ? ShotFile.FreeName(path, " 사본") : path;
            ShotFile.WriteAtomic(target, bytes, replace: true);
            // Recording the stamp of this write keeps the next save from mistaking it for an
            // outside change.
            board.DiskStamp = ShotFile.Stamp(target);
            if (changed)
            {
                // The session follows the copy, through the workspace when it tracks this path and
                // otherwise by setting Path directly.
                if (ShotWorkspace.Find(path) == board) ShotWorkspace.Moved(path, target);
                else board.Path = target;
                Post(() => Diverted?.Invoke(board, target));
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return FileErrors.Describe(ex);
        }
    }

    static void Finish(ShotSession board, ShotScene scene, string? problem)
    {
        // The board is marked saved only if the scene still matches the one written, so edits made
        // during an async write keep it dirty.
        if (problem is null && ReferenceEquals(board.Scene, scene)) board.MarkSaved();
        Saved?.Invoke(board, problem);
    }

    static void Post(Action work)
    {
        // Work runs inline when no context was captured or the caller is already on it.
        if (_ui is { } ui && SynchronizationContext.Current != ui) ui.Post(_ => work(), null);
        else work();
    }

    static Dictionary<string, BoardView> Views()
    {
        // The views are loaded once and cached.
        if (_views is not null) return _views;
        try
        {
            if (File.Exists(ViewsFile) && JsonSerializer.Deserialize<Dictionary<string, BoardView>>(File.ReadAllBytes(ViewsFile)) is { } read)
                _views = new(read, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // A missing or unreadable file leaves an empty, case-insensitive dictionary.
        return _views ??= new(StringComparer.OrdinalIgnoreCase);
    }
}
