using System.ComponentModel;

namespace AX.Shot;

/// <summary>갤러리 칸의 크기 — 보기 설정에서 나오고 XAML 이 묶어 쓴다.</summary>
public sealed class ShotLook : INotifyPropertyChanged
{
    public double TileWidth { get; private set; } = 180;
    /// <summary>목록 줄 높이.</summary>
    public double RowHeight { get; private set; } = 64;
    /// <summary>목록 줄의 썸네일 폭 — 3:2.</summary>
    public double ListThumbWidth => TreeRowLook.ThumbWidth(RowHeight);
    /// <summary>칸 아래 설명 줄을 보인다 — 썸네일만이면 거짓.</summary>
    public bool ShowsInfo { get; private set; } = true;
    /// <summary>칼럼 보기의 열 폭 — 숨긴 열은 0.</summary>
    public IReadOnlyDictionary<string, double> Columns { get; private set; } = ColumnWidths(new HashSet<string>());

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>보기 설정의 크기를 따른다 — 바뀐 것만 알린다.</summary>
    public void Apply(ShotViewOptions view)
    {
        var rows = view.Mode == ShotViewMode.Columns ? ShotViewOptions.RowMin : view.RowSize;
        if (TileWidth != view.TileSize) { TileWidth = view.TileSize; Changed(nameof(TileWidth)); }
        if (RowHeight != rows) { RowHeight = rows; Changed(nameof(RowHeight)); Changed(nameof(ListThumbWidth)); }
        if (ShowsInfo != (view.Info != "none")) { ShowsInfo = !ShowsInfo; Changed(nameof(ShowsInfo)); }
        var columns = ColumnWidths(view.Hidden);
        if (!columns.SequenceEqual(Columns)) { Columns = columns; Changed(nameof(Columns)); }
    }

    private static Dictionary<string, double> ColumnWidths(IReadOnlySet<string> hidden)
        => new[] { ("date", 130d), ("kind", 70d), ("bytes", 80d), ("pixels", 100d), ("rating", 80d) }
            .ToDictionary(c => c.Item1, c => hidden.Contains(c.Item1) ? 0 : c.Item2);

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>탐색기 줄의 모양 — 카드(흐름), 목록, 칼럼.</summary>
public sealed record TreeRowLook(ShotViewMode Mode, double CardWidth, double RowHeight, bool ThumbsOnly)
{
    /// <summary>목록 줄의 썸네일 폭.</summary>
    public double ListThumbWidth => ThumbWidth(RowHeight);
    /// <summary>줄 높이에 맞춘 목록 썸네일 폭 — 3:2.</summary>
    public static double ThumbWidth(double rowHeight) => rowHeight * 1.5;
    /// <summary>카드의 높이 — 썸네일(4:3)과 이름 줄.</summary>
    public double CardHeight => CardWidth * 0.75 + (ThumbsOnly ? 0 : 22);
    /// <summary>파일 줄이 카드로 나란히 흐른다.</summary>
    public bool Flows => Mode == ShotViewMode.Tiles;

    public static TreeRowLook Of(ShotViewOptions view) => new(view.Mode, view.TileSize,
        view.Mode == ShotViewMode.Columns ? ShotViewOptions.RowMin : view.RowSize, view.Info == "none");
}

/// <summary>속성 패널 단추의 풍선 도움말.</summary>
public static class InspectorLook
{
    public static string Tip(bool open, string? shortcut)
        => (open ? "속성 패널 닫기" : "속성 패널 열기") + (string.IsNullOrEmpty(shortcut) ? "" : $" ({shortcut})");
}
