/*
 * Keeps AXI's settings as one immutable State record read from axi.json and exposes each field
 * through a read-only property. Each setter builds a copy with `with` and passes it to Set. Set
 * writes the whole record to disk before adopting it, so a failed write throws and leaves the
 * previous state in place. FirstRun records whether the file existed when the object was built.
 * Reload replaces the state with what is on disk now, or with a fresh State when the file is
 * missing, unreadable or not valid JSON.
 */
using System.IO;

namespace EVRARO;

/// <summary>AXI 의 설정 — 캡처 뒤 할 일, 창 배치, 도구 굵기, 색 칸. 설정 폴더의 axi.json 에 두고 바꾸는 즉시 씁니다.</summary>
public sealed partial class ShotSettings
{
    /// <summary>파일에 적히는 값 — null 은 아직 정하지 않은 것입니다.</summary>
    public sealed record State
    {
        /// <summary>
        /// ShotCopy and ShotEdit start as true both in a fresh State and when the file omits them.
        /// The other plain bools and ints start as false or 0.
        /// </summary>
        public bool ShotCopy { get; init; } = true;
        public bool ShotEdit { get; init; } = true;
        public bool ShotToBoard { get; init; }
        public bool ShotNoSave { get; init; }
        public bool ShotNoPointer { get; init; }
        public int ShotDelay { get; init; }
        public string? ShotBoard { get; init; }
        public bool ShotStartBoard { get; init; }
        public bool ShotTrayTold { get; init; }
        public bool ShotAutoFrame { get; init; }
        public string? ShotFrame { get; init; }
        public bool ShotMaximized { get; init; }
        public string? ShotView { get; init; }
        public string? ShotTreeView { get; init; }
        /// <summary>
        /// Nullable fields keep "never stored" apart from a stored value, so callers can apply
        /// their own default when they get null.
        /// </summary>
        public bool? ShotSideOpen { get; init; }
        public double? ShotSideWidth { get; init; }
        public bool? ShotInspectorOpen { get; init; }
        public double? ShotInspectorWidth { get; init; }
        public double? ShotLayersHeight { get; init; }
        public bool ShotColorDockClosed { get; init; }
        public double? ShotStrokeWidth { get; init; }
        public double? ShotHighlighterWidth { get; init; }
        public double? ShotPencilWidth { get; init; }
        public string? ShotPencilTool { get; init; }
        public int? ShotSmoothing { get; init; }
        public double? ShotStepSize { get; init; }
        /// <summary>
        /// The setters replace these maps with new dictionaries through With rather than editing
        /// them, so an earlier State never sees later picks.
        /// </summary>
        public Dictionary<string, string>? Picks { get; init; }
        public Dictionary<string, string>? Swatches { get; init; }
    }

    /// <summary>캡처 단추 지연으로 고를 수 있는 초.</summary>
    public static int[] Delays { get; } = [0, 3, 5, 10];

    readonly SettingsBook<State> _book;
    /// <summary>
    /// This is the last record that was written successfully or read from disk.
    /// </summary>
    State _state;

    public ShotSettings(string? folder)
    {
        // A null folder falls back to the shared AX settings folder. The file name is always
        // axi.json.
        _book = new(Path.Combine(folder ?? AX.Base.SettingsFolder.Default, "axi.json"));
        // This must be checked before Read, because Read returns defaults for a missing file and
        // for a broken one alike, so the two cases cannot be told apart afterwards.
        FirstRun = !_book.Exists;
        _state = _book.Read();
    }

    /// <summary>설정 파일이 없던 처음 실행인지.</summary>
    public bool FirstRun { get; }

    public void Reload() => _state = _book.Read();

    public bool ShotCopy => _state.ShotCopy;
    public bool ShotEdit => _state.ShotEdit;
    public bool ShotToBoard => _state.ShotToBoard;
    public bool ShotNoSave => _state.ShotNoSave;
    public bool ShotNoPointer => _state.ShotNoPointer;
    public int ShotDelay => _state.ShotDelay;
    public string? ShotBoard => _state.ShotBoard;
    public bool ShotStartBoard => _state.ShotStartBoard;
    public bool ShotTrayTold => _state.ShotTrayTold;
    public bool ShotAutoFrame => _state.ShotAutoFrame;
    public bool ShotMaximized => _state.ShotMaximized;
    public string? ShotView => _state.ShotView;
    public string? ShotTreeView => _state.ShotTreeView;
    public bool? ShotSideOpen => _state.ShotSideOpen;
    public double? ShotSideWidth => _state.ShotSideWidth;
    public bool? ShotInspectorOpen => _state.ShotInspectorOpen;
    public double? ShotInspectorWidth => _state.ShotInspectorWidth;
    public double? ShotLayersHeight => _state.ShotLayersHeight;
    public bool ShotColorDockClosed => _state.ShotColorDockClosed;
    public double? ShotStrokeWidth => _state.ShotStrokeWidth;
    public double? ShotHighlighterWidth => _state.ShotHighlighterWidth;
    public double? ShotPencilWidth => _state.ShotPencilWidth;
    public string? ShotPencilTool => _state.ShotPencilTool;
    public int? ShotSmoothing => _state.ShotSmoothing;
    public double? ShotStepSize => _state.ShotStepSize;

    /// <summary>"fore"·"back" 같은 자리에 마지막으로 고른 색.</summary>
    public string? Pick(string kind) => _state.Picks?.GetValueOrDefault(kind);
    /// <summary>색 행 하나의 칸들("," 로 이은 색).</summary>
    public string? Swatches(string row) => _state.Swatches?.GetValueOrDefault(row);

    /// <summary>
    /// Example: with Picks {"fore":"#000"}, SetPick("back","#fff") stores a new map
    /// {"fore":"#000","back":"#fff"}. Calling SetPick("fore", …) again overwrites the existing
    /// entry.
    /// </summary>
    public void SetPick(string kind, string color) => Set(_state with { Picks = With(_state.Picks, kind, color) });
    public void SetSwatches(string row, string colors) => Set(_state with { Swatches = With(_state.Swatches, row, colors) });
    public void SetShotAfter(bool copy, bool edit) => Set(_state with { ShotCopy = copy, ShotEdit = edit });
    public void SetShotToBoard(bool on) => Set(_state with { ShotToBoard = on });
    public void SetShotNoSave(bool on) => Set(_state with { ShotNoSave = on });
    public void SetShotNoPointer(bool on) => Set(_state with { ShotNoPointer = on });
    public void SetShotDelay(int seconds) => Set(_state with { ShotDelay = seconds });
    public void SetShotBoard(string? path) => Set(_state with { ShotBoard = path });
    public void SetShotStartBoard(bool on) => Set(_state with { ShotStartBoard = on });
    /// <summary>
    /// This setter can only turn the flag on.
    /// </summary>
    public void SetShotTrayTold() => Set(_state with { ShotTrayTold = true });
    public void SetShotAutoFrame(bool on) => Set(_state with { ShotAutoFrame = on });
    public void SetShotView(string text) => Set(_state with { ShotView = text });
    public void SetShotTreeView(string text) => Set(_state with { ShotTreeView = text });
    public void SetShotSideOpen(bool open) => Set(_state with { ShotSideOpen = open });
    public void SetShotSideWidth(double width) => Set(_state with { ShotSideWidth = width });
    public void SetShotInspectorOpen(bool open) => Set(_state with { ShotInspectorOpen = open });
    public void SetShotInspectorWidth(double width) => Set(_state with { ShotInspectorWidth = width });
    public void SetShotLayersHeight(double height) => Set(_state with { ShotLayersHeight = height });
    public void SetShotColorDockClosed(bool closed) => Set(_state with { ShotColorDockClosed = closed });
    /// <summary>선 굵기 — 형광펜이면 형광펜 굵기로 따로 둡니다.</summary>
    public void SetShotStroke(double width, bool highlighter) =>
        Set(highlighter ? _state with { ShotHighlighterWidth = width } : _state with { ShotStrokeWidth = width });
    public void SetShotPencilWidth(double width) => Set(_state with { ShotPencilWidth = width });
    public void SetShotPencilTool(string tool) => Set(_state with { ShotPencilTool = tool });
    public void SetShotSmoothing(int smoothing) => Set(_state with { ShotSmoothing = smoothing });
    public void SetShotStepSize(double size) => Set(_state with { ShotStepSize = size });

    /// <summary>
    /// The existing map is copied, or an empty one is used when it is null, and the key is then
    /// set, replacing any earlier value for it.
    /// </summary>
    static Dictionary<string, string> With(Dictionary<string, string>? map, string key, string value) => new(map ?? []) { [key] = value };

    /// <summary>파일에 먼저 쓰고, 써진 뒤에만 값을 바꿉니다.</summary>
    void Set(State next)
    {
        // If the write throws an IOException or UnauthorizedAccessException, the exception escapes
        // here and _state is never reassigned.
        _book.Write(next);
        _state = next;
    }
}
