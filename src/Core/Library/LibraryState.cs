using System.IO;
using System.Text.Json;

namespace EVRARO;

/// <summary>
/// 라이브러리 뿌리의 .axe-library.json — 열린 폴더, 별점, 손으로 놓은 순서, 휴지통에 간 항목의 별점.
/// 경로는 뿌리에서 본 상대 경로('/' 로 잇는다)로 적어 라이브러리를 옮겨도 따라간다.
/// </summary>
public sealed class LibraryState(string root)
{
    /// <summary>라이브러리 표지 파일 이름.</summary>
    public const string FileName = ".axe-library.json";

    private HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _ratings = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<string>> _order = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _removed = new(StringComparer.OrdinalIgnoreCase);

    public string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    private string StatePath => Path.Combine(Root, FileName);
    /// <summary>저장하지 않은 바뀜이 있다.</summary>
    public bool Dirty { get; private set; }
    public IReadOnlyCollection<string> OpenFolders => _open;

    private sealed record Saved(List<string>? Open, Dictionary<string, int>? Ratings,
        Dictionary<string, List<string>>? Order, Dictionary<string, int>? Removed);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>파일을 읽는다 — 없거나 망가졌으면 빈 상태.</summary>
    public void Load()
    {
        Saved? saved = null;
        try { saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(StatePath), Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        _open = new(saved?.Open ?? [], StringComparer.OrdinalIgnoreCase);
        _ratings = new(saved?.Ratings ?? [], StringComparer.OrdinalIgnoreCase);
        _order = new(saved?.Order ?? [], StringComparer.OrdinalIgnoreCase);
        _removed = new(saved?.Removed ?? [], StringComparer.OrdinalIgnoreCase);
        Dirty = false;
    }

    /// <summary>파일에 쓴다 — 임시 파일에 쓰고 바꿔 끼운다. 쓰지 못하면 Dirty 로 남는다.</summary>
    public void Save()
    {
        try
        {
            if (!Directory.Exists(Root)) return; // 없어진 뿌리를 다시 만들지 않는다
            ShotFile.WriteAtomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(new Saved([.. _open], _ratings, _order, _removed), Json), replace: true);
            Dirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>뿌리에 표지 파일이 없으면 만든다 — 옮겨진 라이브러리를 찾을 때 쓴다.</summary>
    public void EnsureMarker()
    {
        if (Directory.Exists(Root) && !File.Exists(StatePath)) Save();
    }

    /// <summary>뿌리에서 본 상대 경로 — 뿌리는 "", 바깥이면 null.</summary>
    public string? RelativeOf(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var rel = Path.GetRelativePath(Root, Path.GetFullPath(path));
        if (rel == ".") return "";
        if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || rel.StartsWith("../")) return null;
        return rel.Replace('\\', '/');
    }

    /// <summary>상대 경로의 위 폴더 — "a/b" 는 "a", "a" 는 "".</summary>
    public static string ParentOf(string relative)
    {
        var cut = relative.LastIndexOf('/');
        return cut < 0 ? "" : relative[..cut];
    }

    public bool IsOpen(string relative) => _open.Contains(relative);

    public void SetOpen(string relative, bool open)
    {
        if (relative.Length > 0 && (open ? _open.Add(relative) : _open.Remove(relative))) Dirty = true;
    }

    public void CollapseAll()
    {
        if (_open.Count == 0) return;
        _open.Clear();
        Dirty = true;
    }

    /// <summary>파일의 별점 0–5.</summary>
    public int Rating(string path) => RelativeOf(path) is { } rel && _ratings.TryGetValue(rel, out var stars) ? stars : 0;

    public void SetRating(string path, int stars)
    {
        if (RelativeOf(path) is not { } rel || Rating(path) == stars) return;
        if (stars > 0) _ratings[rel] = stars; else _ratings.Remove(rel);
        Dirty = true;
    }

    /// <summary>폴더가 손으로 놓은 파일 순서 — 없으면 null.</summary>
    public IReadOnlyList<string>? OrderOf(string relative) => _order.GetValueOrDefault(relative);

    public void SetOrder(string relative, List<string> names)
    {
        _order[relative] = names;
        Dirty = true;
    }

    /// <summary>휴지통에 간 파일·폴더 — 그 아래 별점을 옆에 치워 두고 열림과 순서를 지운다.</summary>
    public void Removed(string path)
    {
        if (RelativeOf(path) is not { Length: > 0 } rel) return;
        foreach (var key in Under(_ratings.Keys, rel)) { _removed[key] = _ratings[key]; _ratings.Remove(key); }
        foreach (var key in Under(_open, rel)) _open.Remove(key);
        foreach (var key in Under(_order.Keys, rel)) _order.Remove(key);
        if (_order.TryGetValue(ParentOf(rel), out var names)) names.RemoveAll(n => n.Equals(Name(rel), StringComparison.OrdinalIgnoreCase));
        Dirty = true;
    }

    /// <summary>휴지통에서 돌아온 파일·폴더 — 치워 둔 별점을 되돌린다.</summary>
    public void Restored(string path)
    {
        if (RelativeOf(path) is not { Length: > 0 } rel) return;
        foreach (var key in Under(_removed.Keys, rel)) { _ratings[key] = _removed[key]; _removed.Remove(key); }
        Dirty = true;
    }

    /// <summary>옮기거나 이름을 바꾼 파일·폴더 — 그 아래의 별점·열림·순서를 새 자리로 옮긴다.</summary>
    public void Moved(IReadOnlyCollection<(string From, string To)> moves)
    {
        foreach (var (from, to) in moves)
        {
            if (RelativeOf(from) is not { Length: > 0 } was) continue;
            var now = RelativeOf(to);
            string Moved(string key) => now + key[was.Length..];
            // 지운 뒤 넣는다 — 대소문자만 바뀐 이름도 남는다. 바뀐 것이 있을 때만 Dirty(상태 파일 자신의 바꿔 끼우기가 다시 저장을 부르지 않게)
            foreach (var key in Under(_ratings.Keys, was))
            {
                if (_ratings.Remove(key, out var stars) && now is not null) _ratings[Moved(key)] = stars;
                Dirty = true;
            }
            foreach (var key in Under(_open, was)) { _open.Remove(key); if (now is { Length: > 0 }) _open.Add(Moved(key)); Dirty = true; }
            foreach (var key in Under(_order.Keys, was))
            {
                if (_order.Remove(key, out var order) && now is not null) _order[Moved(key)] = order;
                Dirty = true;
            }
            if (now is not null && ParentOf(was).Equals(ParentOf(now), StringComparison.OrdinalIgnoreCase) && _order.TryGetValue(ParentOf(was), out var names))
            {
                var at = names.FindIndex(n => n.Equals(Name(was), StringComparison.OrdinalIgnoreCase));
                if (at >= 0) { names[at] = Name(now); Dirty = true; }
            }
        }
    }

    private static string Name(string relative) => relative[(relative.LastIndexOf('/') + 1)..];

    /// <summary>rel 자신과 그 아래의 열쇠들.</summary>
    private static List<string> Under(IEnumerable<string> keys, string rel)
        => keys.Where(k => k.Equals(rel, StringComparison.OrdinalIgnoreCase) || k.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)).ToList();
}
