using System.IO;

namespace AX.Base;

/// <summary>AX 도구들이 함께 쓰는 설정 — 저장 폴더, 캡처 폴더, 지난 영역, 단축키. 설정 폴더의 common.json 에 둡니다.</summary>
public sealed class CommonSettings
{
    /// <summary>파일에 적히는 값 — null 은 기본값을 뜻합니다.</summary>
    public sealed record State
    {
        public string? ShotDirectory { get; init; }
        public string? ShotCapture { get; init; }
        public string? ShotLastRegion { get; init; }
        public Dictionary<string, string>? Shortcuts { get; init; }
        public bool ForceHotkeys { get; init; }
        public bool ExplorerLatestOnly { get; init; }
        public string? UpdateSource { get; init; }
    }

    readonly SettingsBook<State> _book;
    State _state;

    public CommonSettings(string? folder)
    {
        _book = new(Path.Combine(folder ?? SettingsFolder.Default, "common.json"));
        _state = _book.Read();
    }

    /// <summary>바뀐 설정이 쓰이거나 다시 읽혔을 때.</summary>
    public event Action? Changed;

    /// <summary>지금 값 전체.</summary>
    public State Prefs => _state;

    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AXI");

    public string ShotDirectory => _state.ShotDirectory ?? DefaultDirectory;
    public string? ShotCapture => _state.ShotCapture;
    /// <summary>캡처가 저장되는 폴더 — 따로 정하지 않았으면 저장 폴더.</summary>
    public string ShotCaptureDirectory => ShotCapture ?? ShotDirectory;
    public bool ForceHotkeys => _state.ForceHotkeys;
    public bool ExplorerLatestOnly => _state.ExplorerLatestOnly;
    /// <summary>새 판을 찾는 곳(폴더나 주소) — 비었으면 찾지 않습니다.</summary>
    public string? UpdateSource => _state.UpdateSource;

    /// <summary>지난번 고른 영역(화면 화소).</summary>
    public (int X, int Y, int Width, int Height)? ShotLastRegion =>
        SettingsBook<State>.ParseFrame(_state.ShotLastRegion) is var (x, y, w, h) ? ((int)x, (int)y, (int)w, (int)h) : null;

    /// <summary>단축키 id 마다 지금 키 — 바꾼 키가 없으면 기본 키.</summary>
    public IReadOnlyDictionary<string, string> Shortcuts =>
        Base.Shortcuts.All.ToDictionary(s => s.Id, s => _state.Shortcuts?.GetValueOrDefault(s.Id) ?? s.Default);

    public string ShortcutFor(string id) => Shortcuts.GetValueOrDefault(id) ?? "";

    public void Reload()
    {
        _state = _book.Read();
        Changed?.Invoke();
    }

    /// <summary>폴더를 만들어 보고 나서 적습니다 — 쓸 수 없는 폴더는 예외로 알립니다.</summary>
    public void SetShotDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        Set(_state with { ShotDirectory = full });
    }

    /// <summary>캡처 폴더를 정합니다 — null 이면 저장 폴더를 따릅니다.</summary>
    public void SetShotCapture(string? path) => Set(_state with { ShotCapture = path is null ? null : Path.GetFullPath(path) });

    public void SetShotLastRegion(int x, int y, int width, int height) =>
        Set(_state with { ShotLastRegion = SettingsBook<State>.FrameText(x, y, width, height) });

    /// <summary>단축키 하나를 바꿉니다 — 기본 키와 같으면 지웁니다.</summary>
    public void SetShortcut(string id, string key)
    {
        var map = new Dictionary<string, string>(_state.Shortcuts ?? []);
        if (Base.Shortcuts.All.FirstOrDefault(s => s.Id == id)?.Default == key) map.Remove(id);
        else map[id] = key;
        Set(_state with { Shortcuts = map });
    }

    public void SetForceHotkeys(bool on) => Set(_state with { ForceHotkeys = on });
    public void SetExplorerLatestOnly(bool on) => Set(_state with { ExplorerLatestOnly = on });

    void Set(State next)
    {
        _book.Write(next);
        _state = next;
        Changed?.Invoke();
    }
}
