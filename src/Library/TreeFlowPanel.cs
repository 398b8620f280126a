using System.Windows;
using System.Windows.Controls;

namespace EVRARO;

/// <summary>
/// 목록 트리(FolderTree)의 항목 판 — 폴더 줄은 한 줄씩, 카드 보기의 파일은 같은 들여쓰기끼리 나란히(TreeFlowLayout). 보이는 줄만 만든다.
/// </summary>
public sealed class TreeFlowPanel : VirtualScrollPanel
{
    /// <summary>줄의 첫 칸이 아닌 흐름 칸 — 들여쓰기 없이 그린다.</summary>
    public static readonly DependencyProperty FollowerProperty = DependencyProperty.RegisterAttached(
        "Follower", typeof(bool), typeof(TreeFlowPanel), new FrameworkPropertyMetadata(false));

    public static bool GetFollower(DependencyObject element) => (bool)element.GetValue(FollowerProperty);
    public static void SetFollower(DependencyObject element, bool value) => element.SetValue(FollowerProperty, value);

    /// <summary>마지막 배치.</summary>
    public TreeFlowLayout Layout { get; private set; } = TreeFlowLayout.For([], 1);

    protected override void Plan(IReadOnlyList<object> items, double width)
        => Layout = TreeFlowLayout.For(items.Select(i => i is FolderRowItem row
            ? new TreeFlowCell(row.IsFile && FolderRowItem.Look.Flows, row.Indent.Left, row.CardWidth, row.Height)
            : new TreeFlowCell(false, 0, width, 28)).ToList(), width);

    protected override int LayoutCount => Layout.Count;

    protected override Rect SlotOf(int index) => Layout[index];
    protected override (int First, int Last) VisibleRange(double offset, double viewport) => Layout.Visible(offset, viewport, viewport / 2);
    protected override double ExtentOf => Layout.ExtentHeight;
    protected override void Prepare(UIElement container, int index) => SetFollower(container, Layout.IsFollower(index));
}
