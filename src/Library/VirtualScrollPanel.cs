/*
 * Base for panels that compute every cell's rectangle up front and create containers only for the
 * visible range. Each measure asks the subclass to Plan for the current width, updates the extent,
 * the viewport and a clamped offset, then generates and measures the containers in VisibleRange at
 * their slot sizes. It also removes containers outside that range unless they hold keyboard focus.
 * Arrange shifts each realized child up by the offset. Scrolling only changes _offset and requests
 * a new measure, and horizontal scrolling does nothing.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// 칸의 자리를 미리 셈하는 판의 바탕 — 보이는 칸(위아래 반 화면 여유)만 만들고 나머지는 놓으며, 세로로만 스스로 굴린다.
/// </summary>
public abstract class VirtualScrollPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// _extent is the size of the whole layout, _viewport the visible size, and _offset the
    /// vertical scroll position in pixels.
    /// </summary>
    private Size _viewport, _extent;
    private double _offset;

    /// <summary>폭 width 에서 items 의 자리를 셈한다.</summary>
    protected abstract void Plan(IReadOnlyList<object> items, double width);
    protected abstract Rect SlotOf(int index);
    protected abstract (int First, int Last) VisibleRange(double offset, double viewport);
    protected abstract double ExtentOf { get; }
    /// <summary>만든 칸을 놓기 전에 — 딸린 속성 따위.</summary>
    protected virtual void Prepare(UIElement container, int index) { }

    protected override Size MeasureOverride(Size available)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        var items = ItemsControl.GetItemsOwner(this)?.Items.Cast<object>().ToList() ?? [];
        // With unconstrained width, the scroll owner's viewport width is used, or 800 when there
        // is no scroll owner.
        var width = double.IsFinite(available.Width) ? available.Width : ScrollOwner?.ViewportWidth ?? 800;
        Plan(items, width);
        _extent = new Size(width, ExtentOf);
        // With unconstrained height the viewport covers the whole extent, so the offset clamps to
        // 0.
        _viewport = new Size(width, double.IsFinite(available.Height) ? available.Height : _extent.Height);
        // The offset is clamped again after the layout may have shrunk; for example, extent 1000
        // and viewport 600 cap it at 400.
        _offset = Math.Clamp(_offset, 0, Math.Max(0, _extent.Height - _viewport.Height));
        ScrollOwner?.InvalidateScrollInfo();

        var (first, last) = items.Count == 0 ? (0, -1) : VisibleRange(_offset, _viewport.Height);
        if (last >= first)
        {
            var start = generator.GeneratorPositionFromIndex(first);
            // Offset 0 means item first is already realized at child Index; otherwise it falls
            // after that child, so new containers are inserted at Index + 1.
            var at = start.Offset == 0 ? start.Index : start.Index + 1;
            using (generator.StartAt(start, GeneratorDirection.Forward, true))
            {
                for (var i = first; i <= last; i++, at++)
                {
                    // GenerateNext returns null past the end of the items, which ends the loop.
                    if (generator.GenerateNext(out var fresh) is not UIElement child) break;
                    if (fresh)
                    {
                        // New containers are inserted at their item-order position, so child order
                        // keeps matching item order.
                        if (at >= children.Count) AddInternalChild(child); else InsertInternalChild(at, child);
                        generator.PrepareItemContainer(child);
                    }
                    // Prepare also runs for reused containers, so index-dependent properties
                    // follow the item's current position.
                    Prepare(child, i);
                    child.Measure(SlotOf(i).Size);
                }
            }
        }
        // The loop walks backwards so that removing a child does not shift the positions still to
        // be checked.
        for (var i = children.Count - 1; i >= 0; i--)
        {
            var index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            // A container holding keyboard focus stays realized even off screen, so focus is not
            // lost while scrolling.
            if ((index >= first && index <= last) || children[i].IsKeyboardFocusWithin) continue;
            generator.Remove(new GeneratorPosition(i, 0), 1);
            RemoveInternalChildRange(i, 1);
        }
        return new Size(width, double.IsFinite(available.Height) ? available.Height : _extent.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The arranged height wins over the one measured, and the scroll owner is told so that its
        // scrollbar matches.
        if (final.Height != _viewport.Height)
        {
            _viewport = new Size(final.Width, final.Height);
            ScrollOwner?.InvalidateScrollInfo();
        }
        var generator = ItemContainerGenerator;
        var count = InternalChildren.Count;
        for (var i = 0; i < count; i++)
        {
            var index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            // Children with no slot are arranged into an empty rectangle, so nothing is drawn for
            // them.
            var slot = index >= 0 && index < LayoutCount ? SlotOf(index) : Rect.Empty;
            InternalChildren[i].Arrange(slot.IsEmpty ? new Rect() : new Rect(slot.X, slot.Y - _offset, slot.Width, slot.Height));
        }
        return final;
    }

    /// <summary>배치에 든 칸 수.</summary>
    protected abstract int LayoutCount { get; }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // These actions leave containers whose items moved or vanished, so their children are
        // removed here before the next measure.
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Move)
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        InvalidateMeasure();
    }

    protected override void BringIndexIntoView(int index)
    {
        if (!IsMeasureValid) UpdateLayout(); // 칸이 막 바뀌었으면 새 배치로 — 옛 자리로 굴리지 않는다
        if (index < 0 || index >= LayoutCount) return;
        var slot = SlotOf(index);
        // The view scrolls as little as possible; for example, with offset 500 and viewport 400, a
        // slot whose bottom is at 1000 moves the offset to 600.
        if (slot.Top < _offset) SetVerticalOffset(slot.Top);
        else if (slot.Bottom > _offset + _viewport.Height) SetVerticalOffset(slot.Bottom - _viewport.Height);
    }

    // ── IScrollInfo ──
    public bool CanVerticallyScroll { get; set; } = true;
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offset;
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// A line step is 24 pixels, and a wheel notch is 16 pixels per system wheel line, so 3 lines
    /// give 48.
    /// </summary>
    public void LineUp() => SetVerticalOffset(_offset - 24);
    public void LineDown() => SetVerticalOffset(_offset + 24);
    public void PageUp() => SetVerticalOffset(_offset - _viewport.Height);
    public void PageDown() => SetVerticalOffset(_offset + _viewport.Height);
    public void MouseWheelUp() => SetVerticalOffset(_offset - 16 * SystemParameters.WheelScrollLines);
    public void MouseWheelDown() => SetVerticalOffset(_offset + 16 * SystemParameters.WheelScrollLines);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void SetHorizontalOffset(double offset) { }

    public void SetVerticalOffset(double offset)
    {
        // The same clamp as in measure applies; an unchanged offset skips the re-measure.
        offset = Math.Clamp(offset, 0, Math.Max(0, _extent.Height - _viewport.Height));
        if (offset == _offset) return;
        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    /// <summary>
    /// Finds the realized child that is or contains the visual and scrolls its item into view; the
    /// rectangle is returned unchanged.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            if (!ReferenceEquals(InternalChildren[i], visual) && !InternalChildren[i].IsAncestorOf(visual)) continue;
            BringIndexIntoView(ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)));
            break;
        }
        return rectangle;
    }
}
