/*
 * Lays out gallery tiles with MasonryLayout on top of the VirtualScrollPanel base. Plan reads each
 * item's Ratio (0 for items that are not IMasonryItem) and passes all zeros in grid view. The
 * panel re-measures when the window's ShotLook raises PropertyChanged, and when ArrangeOverride
 * sees that the items' ratios differ from the ones the last Plan used.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVRARO;

/// <summary>
/// 갤러리(Gallery)의 타일 판 — 벽돌 쌓기(MasonryLayout), 모눈이면 16:9 칸. 보이는 칸만 만든다.
/// </summary>
public sealed class ThumbPanel : VirtualScrollPanel
{
    /// <summary>마지막 배치.</summary>
    public MasonryLayout Layout { get; private set; } = MasonryLayout.For([], 1, 1, 0, 0);
    public int Columns => Layout.Columns;
    /// <summary>첫 칸의 크기 — 칸이 없으면 빈 크기.</summary>
    public Size CellSize => Layout.Count == 0 ? Size.Empty : new Size(Layout[0].Width, Layout[0].Height);

    private List<double> _ratios = [];
    private ShotLook? _look;

    public ThumbPanel()
    {
        // 칸 크기·설명 줄이 바뀌면 다시 잰다
        Loaded += (_, _) =>
        {
            // The panel subscribes on Loaded and keeps the ShotLook it found, so Unloaded detaches
            // from that same object and a panel taken out of the tree stops re-measuring.
            _look = (Window.GetWindow(this) as ShotWindow)?.Look;
            if (_look is not null) _look.PropertyChanged += OnLook;
        };
        Unloaded += (_, _) =>
        {
            if (_look is not null) _look.PropertyChanged -= OnLook;
            _look = null;
        };
    }

    private void OnLook(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateMeasure();

    private static List<double> Ratios(IEnumerable<object> items) => items.Select(i => (i as IMasonryItem)?.Ratio ?? 0).ToList();

    protected override void Plan(IReadOnlyList<object> items, double width)
    {
        _ratios = Ratios(items);
        // The caption height drops to 0 when Info is "none", so cells get no text row.
        Layout = MasonryLayout.For(ShotItem.View.Grid ? [.. _ratios.Select(_ => 0d)] : _ratios, width, // 모눈이면 모두 16:9
            ShotItem.View.TileSize, Gap, ShotItem.View.Info == "none" ? 0 : Caption);
    }

    /// <summary>칸의 비가 알려져 배치가 낡았으면 다시 잰다.</summary>
    protected override Size ArrangeOverride(Size final)
    {
        // An item's Ratio can change after Plan read it; comparing against the saved list then
        // forces a fresh measure rather than arranging with the stale layout.
        if (ItemsControl.GetItemsOwner(this) is { } owner && !Ratios(owner.Items.Cast<object>()).SequenceEqual(_ratios)) InvalidateMeasure();
        return base.ArrangeOverride(final);
    }

    /// <summary>칸 사이 간격과 칸 아래 글자 줄 높이.</summary>
    public const double Gap = 8, Caption = 36;

    protected override int LayoutCount => Layout.Count;

    /// <summary>
    /// The `is var` pattern always matches, so every index gets its cell's rectangle.
    /// </summary>
    protected override Rect SlotOf(int index) => Layout[index] is var c ? new Rect(c.Left, c.Top, c.Width, c.Height) : default;
    protected override (int First, int Last) VisibleRange(double offset, double viewport)
    {
        int first = -1, last = -1;
        // The window reaches half a viewport above and below the view; for example, offset 1000
        // and viewport 600 give 700 to 1900.
        double top = offset - viewport / 2, bottom = offset + viewport * 1.5;
        // Every cell is checked, and the range runs from the first overlapping cell to the last
        // one.
        for (var i = 0; i < Layout.Count; i++)
        {
            var cell = Layout[i];
            if (cell.Top + cell.Height < top || cell.Top > bottom) continue;
            if (first < 0) first = i;
            last = i;
        }
        // (0, −1) is an empty range, which the base treats as nothing to realize.
        return first < 0 ? (0, -1) : (first, last);
    }
    protected override double ExtentOf => Layout.ExtentHeight;
}
