using System.IO;
using System.Text;
using System.Text.Json;

namespace EVRARO.Shot;

/// <summary>열린 작도들 — 경로마다 세션 하나, 그리고 비상 저장.</summary>
public static class ShotWorkspace
{
    static readonly Dictionary<string, ShotSession> _open = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<ShotSession> _watched = [];

    /// <summary>보관 폴더를 알려 주는 곳(설정).</summary>
    public static Func<string>? FolderSource { get; set; }

    public static string Folder => FolderSource?.Invoke()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AXI");

    /// <summary>비상 저장 — 고친 뒤 저장하지 않은 작도를 잠시 뒤 따로 적어 둡니다.</summary>
    public static ShotRecovery Recovery { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AXI", "recovery"));

    /// <summary>저장하지 않은 그림 작도(보드는 저절로 저장되어 빠집니다).</summary>
    public static IReadOnlyList<ShotSession> Unsaved
    {
        get { lock (_open) return [.. _open.Values.Where(s => s.Dirty && !s.Scene.IsBoard)]; }
    }

    public static ShotSession? Find(string? path)
    {
        if (path is null) return null;
        lock (_open) return _open.GetValueOrDefault(Full(path));
    }

    /// <summary>세션을 그 경로로 둡니다. 고치면 비상 저장이 잡힙니다.</summary>
    public static void Keep(ShotSession session)
    {
        if (session.Path is not { } path) return;
        lock (_open)
        {
            _open[Full(path)] = session;
            if (!_watched.Add(session)) return;
        }
        session.Changed += _ => { if (Find(session.Path) == session) Recovery.Schedule(session); };
    }

    /// <summary>쓰지 않는 세션을 놓습니다(저장된 것만 · 비상 저장본도 치웁니다).</summary>
    public static void Release(string path)
    {
        if (Find(path) is { Dirty: true }) return;
        Forget(path);
    }

    /// <summary>경로의 세션과 그 비상 저장본을 잊습니다.</summary>
    public static void Forget(string path)
    {
        ShotSession? gone;
        lock (_open)
        {
            if (_open.Remove(Full(path), out gone)) _watched.Remove(gone);
        }
        Recovery.Discard(path);
    }

    /// <summary>파일이나 폴더가 옮겨졌을 때 그 안의 세션이 새 경로를 따라갑니다.</summary>
    public static void Moved(string? from, string to)
    {
        if (from is null) return;
        var source = Full(from);
        var target = Full(to);
        List<ShotSession> moved;
        lock (_open)
        {
            moved = [.. _open.Where(p => LibraryFiles.Inside(source, p.Key)).Select(p => p.Value)];
            foreach (var s in moved) _open.Remove(Full(s.Path!));
            foreach (var s in moved)
            {
                var old = s.Path!;
                s.Path = target + Full(old)[source.Length..];
                _open[Full(s.Path)] = s;
                Recovery.Discard(old);
            }
        }
        foreach (var s in moved.Where(s => s.Dirty)) Recovery.Schedule(s);
    }

    /// <summary>끄기로 한 뒤 — 저장하지 않은 작도와 그 비상 저장본을 버립니다.</summary>
    public static void DiscardUnsaved()
    {
        foreach (var s in Unsaved)
        {
            s.MarkSaved();
            Forget(s.Path!);
        }
    }

    static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}

/// <summary>비상 저장 — 세션마다 장면(.scene.json) · 바탕(.base.png) · 그림 파일(.files.json)을 폴더에 적습니다.</summary>
public sealed class ShotRecovery(string folder)
{
    /// <summary>비상 저장본 하나 — 원래 그림의 경로와 적어 둔 파일들.</summary>
    public sealed record Entry(string ImagePath, string ScenePath, string BasePath, string? FilesPath);

    sealed record Head(string ImagePath, JsonElement Scene);

    const int DelayMs = 1500;
    readonly Dictionary<ShotSession, Timer> _timers = [];

    public string Folder { get; } = folder;

    /// <summary>쓰지 못했을 때.</summary>
    public event Action<Exception>? Failed;

    /// <summary>잠시 뒤 세션을 적습니다(고쳐 쓴 것이 없으면 지웁니다). 잇달아 부르면 마지막 것에서 잽니다.</summary>
    public void Schedule(ShotSession session)
    {
        lock (_timers)
        {
            if (_timers.TryGetValue(session, out var timer)) timer.Change(DelayMs, Timeout.Infinite);
            else _timers[session] = new Timer(_ => Run(session), null, DelayMs, Timeout.Infinite);
        }
    }

    /// <summary>잡아 둔 것을 모두 지금 적습니다.</summary>
    public void FlushAll() => TryFlushAll();

    /// <summary>잡아 둔 것을 모두 지금 적고, 모두 적었는지 돌려줍니다.</summary>
    public bool TryFlushAll()
    {
        List<ShotSession> due;
        lock (_timers)
        {
            due = [.. _timers.Keys];
            foreach (var t in _timers.Values) t.Dispose();
            _timers.Clear();
        }
        return due.Aggregate(true, (ok, s) => Flush(s) && ok);
    }

    /// <summary>지난번 남은 비상 저장본들.</summary>
    public List<Entry> Pending()
    {
        List<Entry> found = [];
        if (!Directory.Exists(Folder)) return found;
        foreach (var scene in Directory.EnumerateFiles(Folder, "*.scene.json"))
        {
            try
            {
                var head = JsonSerializer.Deserialize<Head>(File.ReadAllBytes(scene));
                if (head?.ImagePath is not { } image) continue;
                var key = scene[..^".scene.json".Length];
                found.Add(new(image, scene, key + ".base.png", File.Exists(key + ".files.json") ? key + ".files.json" : null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Failed?.Invoke(ex);
            }
        }
        return found;
    }

    /// <summary>경로의 비상 저장본을 지웁니다.</summary>
    public void Discard(string imagePath)
    {
        if (!Directory.Exists(Folder)) return;   // 폴더가 없으면 File.Delete 가 DirectoryNotFoundException 을 낸다
        var key = KeyOf(imagePath);
        foreach (var ext in new[] { ".scene.json", ".base.png", ".files.json" })
        {
            try { File.Delete(key + ext); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Failed?.Invoke(ex); }
        }
    }

    void Run(ShotSession session)
    {
        lock (_timers)
        {
            if (!_timers.Remove(session, out var timer)) return;
            timer.Dispose();
        }
        Flush(session);
    }

    bool Flush(ShotSession session)
    {
        if (session.Path is not { } path) return true;
        if (!session.Dirty || session.Scene.IsBoard)
        {
            Discard(path);
            return true;
        }
        try
        {
            Directory.CreateDirectory(Folder);
            var key = KeyOf(path);
            var scene = session.Scene;
            var head = new Head(Path.GetFullPath(path), JsonSerializer.SerializeToElement(scene, ShotJson.Options));
            if (session.BasePng is { } basePng) ShotFile.WriteAtomic(key + ".base.png", basePng, replace: true);
            if (!scene.Files.IsEmpty) ShotFile.WriteAtomic(key + ".files.json", ShotJson.Files(scene.Files.Values), replace: true);
            else File.Delete(key + ".files.json");
            ShotFile.WriteAtomic(key + ".scene.json", JsonSerializer.SerializeToUtf8Bytes(head), replace: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Failed?.Invoke(ex);
            return false;
        }
    }

    string KeyOf(string imagePath) =>
        Path.Combine(Folder, ShotFiles.IdOf(Encoding.UTF8.GetBytes(Path.GetFullPath(imagePath).ToUpperInvariant())));
}
