/*
 * Builds the dock's option rows for a drawing window: small glyph icons for the option chips,
 * sliders that restyle the editor's selection live while dragged and save the setting on release,
 * and colour rows that join saved swatch slots with each row's default colours. Each builder takes
 * `_editor` when it is called, so its handlers keep acting on that editor. Slider handlers call
 * `RefreshProperties` when the mouse is released or capture is lost. `JumpToPress` sets `_sliding`
 * for the whole press. Swatch rows are read from `ShotHost.Shot` and written back to it as
 * comma-joined text. IO and access errors during a save are swallowed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using AX.Shot;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using FileDialog = Microsoft.Win32.FileDialog;
using Geometry = System.Windows.Media.Geometry;
using Image = System.Windows.Controls.Image;
using IOException = System.IO.IOException;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using PathFigure = System.Windows.Media.PathFigure;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Shapes = System.Windows.Shapes;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Rectangle = System.Windows.Shapes.Rectangle;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ToolTip = System.Windows.Controls.ToolTip;
using UIElement = System.Windows.UIElement;
using Cursors = System.Windows.Input.Cursors;


namespace EVRARO;

public partial class ShotWindow : Window
{
    /// <summary>독 행의 점선 토막</summary>
    static Shapes.Line Dash(double[] pattern)

    {
        var l = new Shapes.Line { X1 = 0, X2 = 14, Y1 = 0, Y2 = 0, Stroke = Brushes.Gainsboro,
            StrokeThickness = 1.6, StrokeDashCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center };
        // A null pattern leaves StrokeDashArray unset, so the 14-wide segment draws as a solid
        // line.
        if (pattern != null) l.StrokeDashArray = new DoubleCollection(pattern);
        return l;
    }

    /// <summary>곡선 모양 칩의 그림 · 0 선 · 1 부드러운 물결 · 2 거친 물결</summary>
    static Path Wave(int level)
    {
        // Stretch.Uniform scales the path data into the 15×10 box, so the raw 1–17 coordinates
        // only set the shape, not the size.
        var p = new Path { Width = 15, Height = 10, Stretch = Stretch.Uniform, Stroke = Brushes.Gainsboro,
            StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round };
        // Only 0 and 1 are matched; any other level, for example 2 or 5, gets the jagged wave.
        p.Data = Geometry.Parse(level switch
        {
            0 => "M1,6 L17,6",
            1 => "M1,7 C5,3 7,9 10,6 S15,4 17,6",
            _ => "M1,8 C3,2 5,10 7,5 S10,1 12,8 S15,3 17,6"
        });
        return p;
    }

    /// <summary>모서리 칩의 그림 · 각진 모서리 또는 둥근 모서리</summary>
    static Path Corner(bool round)
    {
        var p = new Path { Width = 12, Height = 12, Stretch = Stretch.Uniform, Stroke = Brushes.Gainsboro,
            StrokeThickness = 1.5 };
        // The round variant swaps the square corner at (2,2) for a radius-6 arc, keeping the same
        // start and end points.
        p.Data = Geometry.Parse(round ? "M2,14 V8 A6,6 0 0,1 8,2 H14" : "M2,14 V2 H14");
        return p;
    }

    /// <summary>둥근 화살표 굽힘 모양 칩의 그림 · 직선에서 출발해 화살표 끝까지 휘어지는 곡선</summary>
    static Path Curve()
    {
        var p = new Path { Width = 14, Height = 14, Stretch = Stretch.Uniform, Stroke = Brushes.Gainsboro,
            StrokeThickness = 1.4 };
        // Two figures: the bent shaft ends at (19,5), and the open two-segment head starts at
        // (14,3), passes through that same point and ends at (16,10).
        p.Data = Geometry.Parse("M3,19 C6,8 12,6 19,5 M14,3 L19,5 L16,10");
        return p;
    }

    /// <summary>빗금 칩의 그림 · 한 방향 또는 두 방향</summary>
    static UIElement Hatch(int ways)
    {
        // A value of 1 draws three parallel diagonals; any other value adds three more in the
        // opposite direction for a cross hatch.
        string lines = ways == 1
            ? "M1,9 L9,1 M1,15 L15,1 M7,15 L15,7"
            : "M1,9 L9,1 M1,15 L15,1 M7,15 L15,7 M1,7 L9,15 M1,1 L15,15 M7,1 L15,9";
        // ClipToBounds on the 13×13 rounded border trims the hatch lines to the box.
        var mask = new Border { Width = 13, Height = 13, BorderBrush = Brushes.Gainsboro,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            ClipToBounds = true };
        // Stretch.Fill maps the 1–15 geometry onto the border's whole inner area, ignoring its
        // aspect ratio.
        var path = new Path { Stretch = Stretch.Fill, Stroke = Brushes.Gainsboro, StrokeThickness = 1,
            Data = Geometry.Parse(lines) };
        mask.Child = path;
        return mask;
    }

    /// <summary>단색 칩의 그림 · 13×13 회색 칸</summary>
    static Border SolidSwatch()
        => new() { Width = 13, Height = 13, Background = Brushes.Gainsboro, CornerRadius = new CornerRadius(2) };

    /// <summary>슬라이더 하나의 독 행 · step 만큼씩 움직이는 눈금 · done 은 손을 뗐을 때</summary>
    Slider Slider(double min, double max, double value,
        Func<ShotStyle, double, ShotStyle> restyle, double step = 1, Action<double> done = null)
    {
        // Taken once here, so later drags keep restyling the editor that existed when the row was
        // built, even if `_editor` changes afterwards.
        var editor = _editor;
        var slider = new Slider { Minimum = min, Maximum = max, Value = value,
            Margin = new Thickness(0, 0, 4, 0), Focusable = false, TickFrequency = step,
            IsSnapToTickEnabled = true };
        // A press off the thumb jumps the value there and hands the drag to the thumb; the current
        // value is sent to Show as the readout.
        JumpToPress(slider, () => Show(slider.Value.ToString()));
        slider.ValueChanged += (_, e) =>
        {
            // Clears the readout when the change does not come from a pointer that is over the
            // slider or holding it.
            if (!slider.IsMouseCaptured && !slider.IsMouseOver) Show("");
            // Changes made without mouse capture, such as a Value set from code, do not restyle
            // anything; only an active drag reaches ApplyStyle.
            if (editor == null || !slider.IsMouseCaptureWithin) return; // 끄는 것은 손잡이(Thumb)가 쥔다
            editor.ApplyStyle(s => restyle(s, slider.Value));
        };
        // Holds the value last passed to `done`, so a release with no net movement saves nothing.
        double last = value;
        slider.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // `done` runs at most once per release, and only when the value moved;
            // RefreshProperties still runs on every release.
            if (done != null && slider.Value != last)
            {
                done(slider.Value);
                last = slider.Value;
            }
            RefreshProperties();
        };
        slider.LostMouseCapture += (_, _) => { Show(""); RefreshProperties(); };
        return slider;
    }

    /// <summary>독 슬라이더 — 손잡이 밖을 누르면 그 자리로 옮기고 곧바로 손잡이를 잡는다</summary>
    void JumpToPress(Slider slider, Action show)
    {
        // The built-in move-to-point only moves the value; the handler below also starts a thumb
        // drag from the same press.
        slider.IsMoveToPointEnabled = true;
        // handledEventsToo makes the handler run even when an earlier handler has already marked
        // the press handled.
        slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                // Set on every press, including presses on the thumb, and cleared only when the
                // slider loses mouse capture.
                _sliding = true;
                var track = (slider.Template)?.FindName("PART_Track", slider) as Track;
                var thumb = track?.Thumb;
                // With no PART_Track thumb in the template, or a press already on the thumb, the
                // normal handling is enough.
                if (thumb == null || thumb.IsMouseOver) return;
                // Lays the track out so the thumb sits at its new position before it receives the
                // synthetic press.
                slider.UpdateLayout();
                // Raising MouseLeftButtonDown on the thumb makes it start dragging, so the pointer
                // keeps moving it without a second press.
                thumb.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
                { RoutedEvent = UIElement.MouseLeftButtonDownEvent, Source = thumb });
                show();
            }), handledEventsToo: true);
        slider.LostMouseCapture += (_, _) => { _sliding = false; if (_refreshAfterSlide) { _refreshAfterSlide = false; RefreshProperties(); } }; // 손을 떼면 미뤄 둔 다시 세우기가 돈다
    }

    /// <summary>
    /// Only IO and access failures are swallowed; the stroke change already made in the editor
    /// stays even when the write fails.
    /// </summary>
    static void SaveStroke(double width, bool highlighter)
    { try { ShotHost.Shot.SetShotStroke(width, highlighter); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// The initial width is rounded, then clamped to 1..20: 0.4 rounds to 0 and becomes 1, and 27.6
    /// rounds to 28 and becomes 20.
    /// </summary>
    Slider StrokeSlider(double width, bool highlighter, bool paint)
    {
        var editor = _editor;
        // Paint strokes take the rounded value as it is; other strokes divide by Board.Zoom, so
        // slider value 8 at zoom 2 stores width 4.
        return Slider(1, 20, Math.Clamp(Math.Round(width), 1, 20),
            (s, v) => s with { StrokeWidth = paint ? Math.Round(v) : Math.Round(v) / Board.Zoom }, 1,
            v =>
        {
            // Highlighter wins over paint when both flags are true; each branch updates its own
            // editor setting and its own saved value.
            if (highlighter) { editor.HighlighterSize = v; SaveStroke(v, true); }
            else if (paint) { editor.PencilSize = v; SavePencil(v); }
            else { editor.StrokeScreen = v; SaveStroke(v, false); }
        });
    }

    /// <summary>연필 굵기 — 따로 저장한다</summary>
    static void SavePencil(double width)
    { try { ShotHost.Shot.SetShotPencilWidth(width); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// Range 0..100 in whole steps; the value is rounded to an int both in the live style and in
    /// the saved setting.
    /// </summary>
    Slider SmoothingSlider(int value)
    {
        var editor = _editor;
        return Slider(0, 100, value, (s, v) => s with { Smoothing = (int)Math.Round(v) }, 1, v =>
        {
            editor.Smoothing = (int)Math.Round(v);
            try { ShotHost.Shot.SetShotSmoothing(editor.Smoothing); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        });
    }

    /// <summary>
    /// Mirrors Slider but clamps to 14..120 and sets editor.StepSize directly instead of going
    /// through ApplyStyle, with a pixel readout.
    /// </summary>
    Slider StepSizeSlider(double value)
    {
        var editor = _editor;
        var slider = new Slider { Minimum = 14, Maximum = 120,
            Value = Math.Clamp(value, 14, 120), Margin = new Thickness(0, 0, 4, 0),
            Focusable = false, TickFrequency = 1, IsSnapToTickEnabled = true };
        JumpToPress(slider, () => Show($"{slider.Value:0}px"));
        slider.ValueChanged += (_, e) =>
        {
            if (!slider.IsMouseCaptured && !slider.IsMouseOver) Show("");
            if (editor == null || !slider.IsMouseCaptureWithin) return;
            editor.StepSize = slider.Value;
        };
        double last = slider.Value;
        slider.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // Saves only when the value moved since the last save, then refreshes on every release
            // as Slider does.
            if (slider.Value != last) { try { ShotHost.Shot.SetShotStepSize(slider.Value); } catch (IOException) { } catch (UnauthorizedAccessException) { } last = slider.Value; }
            RefreshProperties();
        };
        slider.LostMouseCapture += (_, _) => { Show(""); RefreshProperties(); };
        return slider;
    }

    /// <summary>
    /// The three dedicated targets have fixed keys. Otherwise "stroke" is used only when targets
    /// exist and every kind is Rectangle, Ellipse or Step. An empty or null Kinds gives "ink".
    /// </summary>
    string RowKey(ColorTarget target) => target switch
    {
        ColorTarget.Fill => "fill",
        ColorTarget.StepRing => "ring",
        ColorTarget.StepInk => "stepink",
        _ => Targets().Kinds is { Count: > 0 } k &&
             k.All(kind => kind is ShotKind.Rectangle or ShotKind.Ellipse or ShotKind.Step) ? "stroke" : "ink"
    };

    /// <summary>
    /// Any unknown key falls back to the ink defaults, so the row length always comes from one of
    /// the five quick arrays.
    /// </summary>
    static ShotColor[] DefaultSwatches(string row) => row switch
    {
        "stroke" => StrokeQuick, "fill" => FillQuick, "ring" => RingQuick,
        "stepink" => StepInkQuick, _ => InkQuick
    };

    /// <summary>스스로 짠 칸 — 없으면 처음 것</summary>
    static ShotColor?[] Swatches(string row)
    {
        // The row always has the default row's length. It starts as the defaults and is then
        // overridden by position from the saved text.
        var custom = new ShotColor?[DefaultSwatches(row).Length];
        var defaults = DefaultSwatches(row);
        for (int i = 0; i < defaults.Length; i++) custom[i] = defaults[i];
        string saved = ShotHost.Shot.Swatches(row);
        if (saved == null) return custom;
        // Saved entries beyond the row length are ignored. A shorter list keeps the remaining
        // defaults. Any entry TryParse rejects becomes null, an empty slot.
        var parts = saved.Split(',');
        for (int i = 0; i < custom.Length && i < parts.Length; i++)
            custom[i] = ShotColor.TryParse(parts[i], out var c) ? c : null;
        return custom;
    }

    /// <summary>칸의 색을 바꾸어 두고(비우면 지워도) 저장 — 도형에 칠하는 색과는 별개</summary>
    static void SetSwatch(string row, int index, ShotColor? color)
    {
        // Reads the whole row, replaces one slot and writes the row back; index must lie inside
        // the default row length.
        var sw = Swatches(row);
        sw[index] = color;
        // A null slot interpolates as empty text, which keeps its place in the comma list.
        try { ShotHost.Shot.SetSwatches(row, string.Join(",", sw.Select(static c => $"{c}"))); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>색 행 — 여섯 칸(빈 칸은 색 고르기 버튼), 구분선, 마지막에 고른 색을 보이는 색 고르기 버튼</summary>
    UIElement ColorRow(string key, ShotColor current, ColorTarget target)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var custom = Swatches(key);
        var defaults = DefaultSwatches(key);
        // Six slots are read by index, so every default row must hold at least six colours.
        for (int i = 0; i < 6; i++)
        {
            int index = i;
            Button swatch;
            // An empty slot becomes a '+' button that opens the colour popup anchored to this row.
            if (custom[i] is not { } color)
            {
                swatch = EmptySwatch(() => OpenColorPopup(target, AnchorOffset(row)), 14);
                swatch.ToolTip = "빈 칸 · 색 고르기 창의 [칸에 추가] 로 채운다 · 오른쪽 클릭으로 색 정하기";
            }
            else
            {
                // The slot is highlighted only when it equals the current colour.
                swatch = SwatchButton(color, current == color, () => ApplyColor(target, color),
                    color.IsTransparent ? TransparentTip(target) : $"{color} · 오른쪽 클릭으로 색 바꾸기", 14);
                // A transparent slot is added without a context menu, so it can be neither edited
                // nor reset.
                if (color.IsTransparent) { row.Children.Add(swatch); continue; }
            }

            var menu = new ContextMenu();
            var edit = new MenuItem { Header = "색 바꾸기…" };
            edit.Click += (_, _) => OpenSwatchEditor(target, AnchorOffset(swatch), key, index);
            menu.Items.Add(edit);
            // The slot's default colour, which the reset item restores.
            ShotColor? original = index < defaults.Length ? defaults[index] : null;
            // The reset item appears only when the slot differs from its default; choosing it
            // writes the default back and rebuilds the dock.
            if (custom[index] != original)
            {
                var restore = new MenuItem { Header = original is null ? "칸 비우기" : "처음 색으로" };
                restore.Click += (_, _) => { SetSwatch(key, index, original); RefreshProperties(); };
                menu.Items.Add(restore);
            }
            swatch.ContextMenu = menu;
            row.Children.Add(swatch);
        }
        row.Children.Add(new Border { Width = 1, Height = 14, Margin = new Thickness(3, 0, 5, 0),
            Background = SegmentEdge });
        // Only the non-empty slots, used to check whether the current colour already has a slot.
        var filled = custom.OfType<ShotColor>().ToArray();
        var lastPick = LastPick(target);
        // The trailing button shows the saved last pick, or the current colour when there is no
        // pick.
        var picked = lastPick ?? current;
        // Declared before the closure so it can read the button; it is assigned below, before any
        // click can happen.
        Button more = null;
        // Highlights the trailing button only when the last pick is the current colour and no slot
        // holds it, so at most one place lights up. If black is current and sits in a slot, the
        // slot lights up instead.
        bool applyFront = lastPick is { } last && last == current && !filled.Contains(current);
        Action openCustom = () =>
        {
            var offset = AnchorOffset(more);
            // A click first re-applies the last pick if the selection has drifted from it, then
            // opens the popup at the button's position.
            if (lastPick is { } applied && applied != current) ApplyColor(target, applied);
            OpenColorPopup(target, offset);
        };
        string what = target switch
        {
            ColorTarget.Stroke => "선 색 고르기 · S",
            ColorTarget.Fill => "배경 색 고르기 · G",
            ColorTarget.StepRing => "테두리 색 고르기",
            _ => "숫자 색 고르기"
        };
        more = SwatchButton(picked, applyFront, openCustom, $"{what}\n{picked}", 14);
        row.Children.Add(more);
        return row;
    }

    /// <summary>저장해 둔 마지막 고른 색(없으면 null) — 새로 띄운 프로세스도 마지막 것을 본다</summary>
    static ShotColor? LastPick(ColorTarget target)
        => ShotColor.TryParse(ShotHost.Shot.Pick(PickKind(target)), out var c) && !c.IsTransparent ? c : null;

    /// <summary>
    /// Every target that is not named here, Stroke included, shares the "stroke" pick.
    /// </summary>
    static string PickKind(ColorTarget target) => target switch
    { ColorTarget.Fill => "fill", ColorTarget.StepRing => "ring", ColorTarget.StepInk => "stepink", _ => "stroke" };

    static string TransparentTip(ColorTarget target) => target switch
    {
        ColorTarget.Stroke => "투명 · 선 없음",
        ColorTarget.StepRing => "테두리 없음",
        ColorTarget.StepInk => "자동 · 원 색에 맞춰 흰색 · 검정",
        _ => "투명"
    };

    /// <summary>
    /// Returns a copy of the style with only the chosen target's colour replaced; any unlisted
    /// target sets StepInk.
    /// </summary>
    static ShotStyle WithColor(ShotStyle s, ColorTarget target, ShotColor color)
        => target switch
        {
            ColorTarget.Stroke => s with { Stroke = color },
            ColorTarget.Fill => s with { Fill = color },
            ColorTarget.StepRing => s with { StepRing = color },
            _ => s with { StepInk = color }
        };

    /// <summary>스스로 짠 컨트롤 템플릿으로 묶은 색 칩 버튼 — 어두운 색은 밝은 테두리, 투명은 빨간 사선</summary>
    static Button SwatchButton(ShotColor color, bool active, Action pick, string tip, double size = 16)
    {
        var swatch = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(4) };
        swatch.Background = color.IsTransparent ? Brushes.White : new SolidColorBrush(ShotPainter.ToColor(color));
        // Weighted brightness below 64 of 255 gets a light grey border so dark chips stay visible.
        // Navy (0,0,128) scores about 14.6 and qualifies; white scores 255 and gets a faint black
        // edge.
        swatch.BorderBrush = !color.IsTransparent && 0.299 * color.R + 0.587 * color.G + 0.114 * color.B < 64
            ? Frozen(Color.FromRgb(90, 90, 90)) : new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
        swatch.BorderThickness = new Thickness(1);
        // Transparent chips show white with a red diagonal, inset 3 from the bottom-left to the
        // top-right corner.
        swatch.Child = !color.IsTransparent ? null : new Line
        {
            X1 = 3, Y1 = size - 3, X2 = size - 3, Y2 = 3,
            Stroke = Brushes.Red, StrokeThickness = 1.2
        };
        // The outer ring is visible only on the active chip; otherwise it stays transparent but
        // keeps its space.
        var frame = new Border { Child = swatch, Padding = new Thickness(1.5), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            BorderBrush = active ? Frozen(Color.FromRgb(230, 230, 230)) : Brushes.Transparent };
        // A bare ContentPresenter template drops the default button chrome and hover look, leaving
        // only the chip drawing.
        var b = new Button { Content = frame, ToolTip = tip, Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 1, 0), MinHeight = 0, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Focusable = false, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Template = new ControlTemplate(typeof(Button))
            { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        b.Click += (_, _) => pick();
        return b;
    }

    /// <summary>빈 칸 — 점선 테두리와 '+'</summary>
    Button EmptySwatch(Action pick, double size = 16)
    {
        var hash = new Grid { Width = size, Height = size,
            Children = { new Rectangle { RadiusX = 4, RadiusY = 4,
                Stroke = Frozen(Color.FromRgb(90, 90, 98)), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection(new[] { 2.0, 2.0 }) },
            new Path { Data = Geometry.Parse("M12,6V18M6,12H18"), Width = 7, Height = 7,
                Stretch = Stretch.Uniform, Stroke = Frozen(Color.FromRgb(122, 122, 132)), StrokeThickness = 1.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round } } };
        // The transparent ring matches SwatchButton's frame, so empty and filled slots line up at
        // the same size.
        var frame = new Border { Child = hash, Padding = new Thickness(1.5), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6), BorderBrush = Brushes.Transparent };
        var b = new Button { Content = frame, Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 1, 0), MinHeight = 0, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Focusable = false, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Template = new ControlTemplate(typeof(Button))
            { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        b.Click += (_, _) => pick();
        return b;
    }

    void ApplyColor(ColorTarget target, ShotColor color)
    {
        // With no editor, nothing is restyled, but the dock is still rebuilt.
        _editor?.ApplyStyle(s => WithColor(s, target, color));
        RefreshProperties();
    }
}
