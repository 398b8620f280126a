using System.Windows;
using System.Windows.Media;

namespace EVRARO;

/// <summary>Draggable 1-D value: a track with one knob, or two knobs forming a range.</summary>
internal sealed class AdjustBar : FrameworkElement
{
    private const double Pad = 7;        /* half the knob width: travel is [pad, width-pad] */
    private const double Knob = 5.5;

    /// <summary>
    /// -1: no handle. Otherwise an index into Handles.
    /// </summary>
    private int _dragging = -1;
    private int _hover = -1;

    internal sealed class Handle(double value, Brush fill)
    {
        public double Value = value;
        public Brush Fill { get; } = fill;
    }

    public AdjustBar(double minimum, double maximum, Brush track, params Handle[] handles)
    {
        Minimum = minimum;
        Maximum = maximum;
        Track = track;
        Handles = handles;
        Cursor = System.Windows.Input.Cursors.Arrow;          /* the whole window is a drag region; this is a control, not empty window */
        Focusable = true;
        FocusVisualStyle = null;         /* the control has its own highlight; the dotted rule is chrome */
        SnapsToDevicePixels = true;
    }

    public double Minimum { get; }
    public double Maximum { get; }
    public Brush? Track { get; set; }    /* null: no groove */
    public IReadOnlyList<Handle> Handles { get; }

    /// <summary>Value quantum: a drag and an arrow key move in multiples of this.</summary>
    public double Step { get; init; } = 1;
    public double? Zero { get; init; }   /* centre tick, for a signed bar where 0 is a position, not an end */
    /// <summary>Draw the groove between the first and last handle, not from the left.</summary>
    public bool FillBetween { get; init; }
    /// <summary>Pins, not a ruler: one stem to the baseline behind each handle.</summary>
    public bool Pins { get; init; }
    /// <summary>Keeps the handles of a range from crossing. Receives the handle index and the wanted value,
    /// returns the value the handle should actually take.</summary>
    public Func<int, double, double>? Constrain { get; init; }
    /// <summary>Double-click snaps a handle back. Returns the value to restore; without it a
    /// double-click is an ordinary press.</summary>
    public Func<int, double>? Reset { get; init; }

    /// <summary>Raised on every value change during a gesture.
    /// Argument: the handle index, then the value.</summary>
    public event Action<int, double>? Moved;
    /// <summary>The gesture settled (drag released, arrow nudge, reset): the one moment to commit the setting.</summary>
    public event Action? Released;

    /// <summary>Place a handle from its owner's state (tab switch, external change). Never raises Moved.</summary>
    public void Show(int index, double value)
    {
        // Bypasses Constrain and the clamp; an out-of-range value is stored as is and only drawn
        // pinned.
        if (Handles[index].Value == value) { return; }
        Handles[index].Value = value;
        InvalidateVisual();
    }

    /// <summary>
    /// The floor of 1 keeps ValueAt from dividing by zero before layout, when ActualWidth is 0. At
    /// a width of 200 the travel is 200 - 14 = 186.
    /// </summary>
    private double Span => Math.Max(1, ActualWidth - Pad * 2);

    private double XOf(double value)
        => Pad + Math.Clamp((value - Minimum) / (Maximum - Minimum), 0, 1) * Span;

    private double ValueAt(double x)
        => Math.Round((Minimum + Math.Clamp((x - Pad) / Span, 0, 1) * (Maximum - Minimum)) / Step) * Step;

    protected override Size MeasureOverride(Size available)
        => new(double.IsInfinity(available.Width) ? 200 : available.Width, Pins ? 20 : 15);

    /* ---- geometry ---- */
    private const double PinDot = 4.5;   /* a dot, not a handle: thumbs stay the small knob */
    private const double LineY = 7;      /* the baseline's height */

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill still hit-tests, so presses between the shapes reach this element.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));  /* whole lane grabs */

        if (Pins)
        {
            for (int i = 0; i < Handles.Count; i++)
            {
                double x = Math.Round(XOf(Handles[i].Value)) + .5;  /* pixel-centre: the stem lands in one device pixel */
                double y = LineY + 4.5;      /* grip centre, the reference */
                bool hot = i == _hover || i == _dragging;
                /* The pin: a stem down to the grip, then the gap ring and the grip itself,
                   lit on hover like a slider thumb. */
                dc.DrawLine(new Pen(Handles[i].Fill, 1), new Point(x, 1), new Point(x, y - PinDot));
                dc.DrawEllipse(null, Gap, new Point(x, y), Knob, Knob);
                dc.DrawEllipse(Handles[i].Fill, hot ? Hover : Ring, new Point(x, y), PinDot, PinDot);
            }
            return;
        }

        /* The groove: flat, no ruler, no endpoint ticks. Only the knob carries a value —
           ticks read as a ruler and, on a range, a far tick reads as a third thumb. */
        if (Track is { } trackBrush)
        {
            Rect groove = new(Pad, 6, Span, 2);
            dc.PushOpacity(.28);
            dc.DrawRoundedRectangle(trackBrush, null, groove, 1, 1);
            dc.Pop();

            /* The fill: a darker run of the groove. It runs from Zero (or the left end) to the
               first handle, or when asked between the first and last handle. Clipped to that run. */
            double fillFrom, fillTo;
            if (FillBetween && Handles.Count > 1) { fillFrom = XOf(Handles[0].Value); fillTo = XOf(Handles[^1].Value); }
            else { fillFrom = Zero is { } zeroValue ? XOf(zeroValue) : Pad; fillTo = XOf(Handles[0].Value); }
            // Zero may lie right of the handle, as for a negative value; the run is kept left to
            // right.
            if (fillTo < fillFrom) { (fillFrom, fillTo) = (fillTo, fillFrom); }
            // A run under half a pixel draws nothing.
            if (fillTo - fillFrom > .5)
            {
                // The clip band spans y 5 to 9, covering the 2-pixel groove at y 6 with room to
                // spare.
                dc.PushClip(new RectangleGeometry(new Rect(fillFrom, 5, fillTo - fillFrom, 4)));
                dc.DrawRoundedRectangle(trackBrush, null, groove, 1, 1);
                dc.Pop();
            }

            if (Zero is { } zero)
            {
                double tickX = Math.Round(XOf(zero)) + .5;  /* pixel-centre on logical x: crisp on any DPI */
                dc.DrawLine(Tick, new Point(tickX, 3), new Point(tickX, 11));
            }
        }

        for (int i = 0; i < Handles.Count; i++)
        {
            double x = XOf(Handles[i].Value);
            // Focus lights only a single knob because only a single handle answers the arrow keys.
            bool hot = i == _hover || i == _dragging || (IsKeyboardFocused && i == 0 && Handles.Count == 1);
            /* Gap ring first: knob and ring share the centre, so only the groove under the
               knob darkens. A single handle is drawn in ink; a range's thumbs keep their own fill. */
            dc.DrawEllipse(null, Gap, new Point(x, 7), 6.5, 6.5);
            dc.DrawEllipse(Handles.Count == 1 ? Ink : Handles[i].Fill, hot ? Hover : Ring, new Point(x, 7), Knob, Knob);
        }
    }

    private static readonly Brush Ink = Frozen(new SolidColorBrush(Color.FromRgb(0xEF, 0xEF, 0xEC)));
    private static readonly Pen Gap = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x21))), 2.0));  /* settings canvas; floats stay dark */
    private static readonly Pen Ring = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4E))), 1.0));
    private static readonly Pen Hover = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x4F, 0xA3, 0xFF))), 1.2));
    private static readonly Pen Tick = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4E))), 1.0));   /* = Ring */

    /// <summary>
    /// Frozen brushes and pens can be shared by every instance and used from any thread.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /* ---- input ---- */

    /// <summary>Nearest handle under x, within reach; -1 when the press misses every thumb.</summary>
    private int Nearest(double x, double reach)
    {
        int hit = -1;
        double best = double.MaxValue;
        for (int i = 0; i < Handles.Count; i++)
        {
            double d = Math.Abs(XOf(Handles[i].Value) - x);
            // On a tie the later handle wins, so of two stacked thumbs a press takes the one with
            // the higher index.
            if (d <= reach && d <= best) { hit = i; best = d; }
        }
        return hit;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        double x = e.GetPosition(this).X;
        Focus();                             /* arrow keys land here; a press must not leave them on the previous control */
        if (e.ClickCount == 2 && Reset is not null)  /* double-click between thumbs snaps the nearest back */
        {
            // One handle resets wherever the double-click lands. A range needs a thumb within 12,
            // slightly more reach than a press's 10.
            int target = Handles.Count == 1 ? 0 : Nearest(x, 12);
            if (target >= 0)
            {
                Set(target, Reset(target));
                Released?.Invoke();  /* a reset is a settled gesture */
            }
            e.Handled = true;
            return;
        }
        _dragging = Nearest(x, 10);
        // A press anywhere makes the knob jump to the pointer.
        if (_dragging < 0 && Handles.Count == 1) { _dragging = 0; }   /* one handle: the whole lane grabs */
        if (_dragging < 0) { return; }
        // Moved fires on the press itself, before any move.
        Set(_dragging, ValueAt(x));          /* capture the pressed thumb, never a neighbour */
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        double x = e.GetPosition(this).X;
        /* Dragging tracks the pointer past the lane: capture, not geometry, keeps it */
        if (_dragging >= 0 && IsMouseCaptured) { Set(_dragging, ValueAt(x)); return; }

        int hover = Nearest(x, 10);
        if (hover != _hover) { _hover = hover; InvalidateVisual(); }   /* lights the knob under the pointer */
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        if (_hover < 0) { return; }          /* nothing lit: no repaint */
        _hover = -1; InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clearing _dragging before ReleaseMouseCapture makes OnLostMouseCapture return early, so
        // Released fires once, not twice.
        if (_dragging < 0) { return; }
        _dragging = -1;
        ReleaseMouseCapture();
        InvalidateVisual();
        Released?.Invoke();
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        if (_dragging < 0) { return; }       /* a drag the system cancelled is still a settled gesture */
        _dragging = -1;
        InvalidateVisual();
        Released?.Invoke();
    }

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) => InvalidateVisual();
    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) => InvalidateVisual();

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // A range takes no arrow keys. The event is left unhandled, so it keeps routing.
        if (Handles.Count != 1) { return; }
        int sign = e.Key is System.Windows.Input.Key.Right or System.Windows.Input.Key.Up ? 1 : e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Down ? -1 : 0;
        if (sign == 0) { return; }
        // Adds to the current value instead of snapping to the grid: with Step 1, 3.5 becomes 4.5,
        // or 13.5 with Shift. At a limit Released still fires with no Moved.
        Set(0, Handles[0].Value + sign * Step * ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 10 : 1));
        Released?.Invoke();                       /* an arrow is a discrete gesture by itself */
        e.Handled = true;
    }

    private void Set(int index, double wanted)
    {
        // Constrain runs before the clamp, so its result may leave the range; the clamp always has
        // the last word.
        double value = Constrain?.Invoke(index, wanted) ?? wanted;
        value = Math.Clamp(value, Minimum, Maximum);
        // A press or nudge that changes nothing raises no Moved, but its caller may still raise
        // Released.
        if (Handles[index].Value == value) { return; }
        Handles[index].Value = value;
        InvalidateVisual();
        Moved?.Invoke(index, value);
    }

    /// <summary>Moves a handle as a settled gesture: Moved for the change, then Released.</summary>
    internal void Drag(int index, double value) { Set(index, value); Released?.Invoke(); }
}
