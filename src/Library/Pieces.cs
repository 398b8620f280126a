/*
 * Small helpers for the library views. ScrollAnchor keeps the content under the mouse in place
 * while a change resizes it. SelectionPulse fades an element up once. StarRating draws five stars
 * bound to an int Value, and previews the hovered star count while the mouse is over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EVRARO;

/// <summary>크기를 바꾸는 동안 마우스 아래의 내용을 제자리에 둔다.</summary>
public static class ScrollAnchor
{
    /// <summary>change 앞뒤로 mouseY 아래에 있던 내용의 비율 자리를 지킨다.</summary>
    public static void Keep(ScrollViewer? scroller, double mouseY, Action change)
    {
        // With no extent there is nothing to anchor to, but the change still runs.
        if (scroller is not { ExtentHeight: > 0 })
        {
            change();
            return;
        }
        // For example, offset 300, mouse at 100 and extent 2000 give 0.2; if the extent becomes
        // 4000, the new offset is 0.2·4000−100 = 700, which puts the same content back under the
        // mouse.
        var at = (scroller.VerticalOffset + mouseY) / scroller.ExtentHeight;
        change();
        // The layout is forced first so that ExtentHeight already reflects the change before it is
        // read.
        scroller.UpdateLayout();
        scroller.ScrollToVerticalOffset(Math.Max(0, at * scroller.ExtentHeight - mouseY));
    }
}

/// <summary>고른 칸을 잠깐 깜빡여 눈에 띄게 한다.</summary>
public static class SelectionPulse
{
    /// <summary>
    /// FillBehavior.Stop returns Opacity to its own value once the 450 ms fade from 0.35 ends.
    /// </summary>
    public static void Play(FrameworkElement? element)
        => element?.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(450))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        });
}

/// <summary>별 다섯 개의 별점 — Value(0–5)를 두 방향으로 묶는다. 같은 별을 다시 누르면 0.</summary>
public sealed class StarRating : FrameworkElement
{
    private const double Star = 13;
    /// <summary>
    /// The brushes are frozen so that one static instance can be shared by every StarRating.
    /// </summary>
    private static readonly Brush On = Frozen(Color.FromRgb(0xF2, 0xA9, 0x3B));
    private static readonly Brush Dim = Frozen(Color.FromRgb(0x55, 0x55, 0x5C));
    private static readonly Geometry Shape = StarShape();
    private int _hover;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(int), typeof(StarRating),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public StarRating() => Cursor = Cursors.Hand;

    protected override Size MeasureOverride(Size available) => new(Star * 5, Star);

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole box hit-testable, so the gaps between stars still
        // receive mouse events.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var shown = _hover > 0 ? _hover : Value;
        for (var i = 0; i < 5; i++)
        {
            dc.PushTransform(new TranslateTransform(i * Star, 0));
            dc.DrawGeometry(i < shown ? On : Dim, null, Shape);
            dc.Pop();
        }
    }

    /// <summary>
    /// X divided by the 13-pixel cell, plus one: X = 30 gives star 3, and positions past either
    /// edge clamp to 1 or 5.
    /// </summary>
    private int StarAt(MouseEventArgs e) => Math.Clamp((int)(e.GetPosition(this).X / Star) + 1, 1, 5);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _hover = StarAt(e);
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = 0;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var star = StarAt(e);
        // Clicking the star equal to the current value clears it; for example, Value 3 and a click
        // on the third star give 0.
        Value = Value == star ? 0 : star;
        e.Handled = true;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>칸 하나에 드는 다섯 모 별.</summary>
    private static Geometry StarShape()
    {
        // Ten points alternate between outer radius 0.46 and inner radius 0.19 of the cell,
        // starting straight up at −π/2 and stepping π/5 (36°) around the cell centre.
        var points = Enumerable.Range(0, 10).Select(i =>
        {
            var r = i % 2 == 0 ? Star * 0.46 : Star * 0.19;
            var a = Math.PI * (i / 5.0 - 0.5);
            return new Point(Star / 2 + r * Math.Cos(a), Star / 2 + r * Math.Sin(a));
        }).ToList();
        var figure = new PathFigure(points[0], points.Skip(1).Select(p => (PathSegment)new LineSegment(p, false)), true);
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        return geometry;
    }
}
