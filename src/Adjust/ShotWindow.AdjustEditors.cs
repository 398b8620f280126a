/*
 * Builds the bodies of two adjustment editors and fills the board's right-click menu. The color
 * balance editor and the curve editor both read the current adjustment from the AdjustState,
 * change it only through immutable `with` copies, and send the result to SetAdjust. The curve
 * editor keeps its own list of points while the mouse is down. It writes that list back through
 * SetCurve at the moments it chooses. The board menu is rebuilt each time it opens, from the live
 * selection, the pointer position and the frame state. Image-source lookups are cached per image
 * id so that the folder is scanned only when the cache has no entry or the cached path has gone.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AX.Shot;
using AX.Ui;
using Microsoft.Win32;

namespace EVRARO;

public partial class ShotWindow : System.Windows.Window
{
    /// <summary>Color Balance. 그림자 · 중간 톤 · 밝은 영역을 탭으로 고르고, 세 색 축을 -100~100 사이에서 민다(PSD Color Balance).</summary>
    private void AdjColorBalance(ShotWindow.AdjustState st)
    {
        // The tone is fixed for this build of the body. Every closure below captures `tone`, not
        // st.Channel, so switching tabs must rebuild the whole body.
        var tone = System.Math.Clamp(st.Channel, 0, 2);
        var tabs = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
        tabs.Children.Add(new System.Windows.Controls.TextBlock { Text = "Tone", FontSize = 11, Foreground = AdjLabel, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        (System.Windows.Media.Color Color, string Name)[] tones =
        [
            (System.Windows.Media.Color.FromRgb(29, 29, 29), "Shadows"),
            (System.Windows.Media.Color.FromRgb(122, 122, 122), "Midtones"),
            (System.Windows.Media.Color.FromRgb(226, 226, 226), "Highlights"),
        ];
        for (var i = 0; i < 3; i++)
        {
            // Copy the loop variable so that each click handler sets its own tab index rather than
            // the final value of i.
            var index = i;
            var tab = new System.Windows.Controls.Border
            {
                Width = ToggleWidth, Height = ToggleWidth, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand, ToolTip = tones[i].Name, BorderThickness = new Thickness(1.5),
                BorderBrush = i == tone ? Frozen(System.Windows.Media.Color.FromRgb(0x4F, 0xA3, 0xFF)) : System.Windows.Media.Brushes.Transparent,
                Child = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = Frozen(tones[i].Color), Stroke = Frozen(System.Windows.Media.Color.FromRgb(58, 58, 62)), StrokeThickness = 1 },
            };
            AutomationProperties.SetName(tab, tones[i].Name);
            // Rebuilding the body is what moves the blue border and reconnects the sliders to the
            // newly chosen tone.
            tab.MouseLeftButtonUp += (_, _) => { st.Channel = index; BuildAdjustBody(); };
            tabs.Children.Add(tab);
        }
        tabs.Children.Add(new System.Windows.Controls.TextBlock { Text = tones[tone].Name, FontSize = 11, Foreground = AdjDim, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        AdjustBody.Children.Add(tabs);

        // 밀어낼 색을 왼쪽에, 당길 색을 오른쪽에 둔다
        (string Minus, string Plus, System.Windows.Media.Color MinusColor, System.Windows.Media.Color PlusColor, System.Func<ShotBalance, int> Read, System.Func<ShotBalance, int, ShotBalance> Write)[] axes =
        [
            ("Cyan", "Red", System.Windows.Media.Color.FromRgb(20, 230, 230), System.Windows.Media.Color.FromRgb(230, 20, 20), b => b.CyanRed, (b, v) => b with { CyanRed = v }),
            ("Magenta", "Green", System.Windows.Media.Color.FromRgb(230, 20, 230), System.Windows.Media.Color.FromRgb(20, 230, 20), b => b.MagentaGreen, (b, v) => b with { MagentaGreen = v }),
            ("Yellow", "Blue", System.Windows.Media.Color.FromRgb(230, 230, 20), System.Windows.Media.Color.FromRgb(42, 42, 214), b => b.YellowBlue, (b, v) => b with { YellowBlue = v }),
        ];
        foreach (var axis in axes)
        {
            var name = axis.Minus + " · " + axis.Plus;
            var header = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 10, 0, 1) };
            // The numeric box and the bar below share the same Read/Write pair. Typed values are
            // rounded to whole numbers before they are stored, the same way as dragged ones.
            var box = AdjBox(name, -100, 100, "0", a => axis.Read(a.Balance[tone]), (a, v) => WithBalance(a, tone, b => axis.Write(b, (int)System.Math.Round(v))), 58, true);
            System.Windows.Controls.DockPanel.SetDock(box, System.Windows.Controls.Dock.Right);
            header.Children.Add(box);
            header.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontSize = 11, Foreground = AdjLabel, VerticalAlignment = System.Windows.VerticalAlignment.Center });

            var row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            var minus = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = Frozen(axis.MinusColor), VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0), ToolTip = axis.Minus };
            var plus = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = Frozen(axis.PlusColor), VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0), ToolTip = axis.Plus };
            // The bar's gradient runs from the minus color through mid-gray to the plus color, so
            // the gray center matches the value 0. The single handle starts at this tone's current
            // value.
            var bar = new AdjustBar(-100, 100, Ramp(axis.MinusColor, System.Windows.Media.Color.FromRgb(122, 122, 122), axis.PlusColor), [new AdjustBar.Handle(axis.Read(st.Value.Balance[tone]), HandleWhite)])
            {
                // Resetting the bar returns the axis to 0.
                Reset = _ => 0, Zero = 0,
            };
            AutomationProperties.SetName(bar, name);
            // Each move builds a new adjustment from st.Value as it is at that moment, not from a
            // copy taken at build time, so earlier moves on other axes are kept.
            bar.Moved += (_, v) => SetAdjust(WithBalance(st.Value, tone, b => axis.Write(b, (int)System.Math.Round(v))));
            // This sync callback lets outside changes to the adjustment move handle 0 without
            // rebuilding the body.
            st.Syncs.Add(() => bar.Show(0, axis.Read(st.Value.Balance[tone])));
            System.Windows.Controls.Grid.SetColumn(bar, 1);
            // No column is set for the minus dot, so it stays in column 0 by default, on the left
            // of the bar.
            System.Windows.Controls.Grid.SetColumn(plus, 2);
            row.Children.Add(minus);
            row.Children.Add(bar);
            row.Children.Add(plus);
            AdjustBody.Children.Add(header);
            AdjustBody.Children.Add(row);
        }
        AdjCheck("Preserve Luminosity", st.Value.PreserveLuminosity, on => SetAdjust(st.Value with { PreserveLuminosity = on }));
    }

    /// <summary>톤 하나의 색 균형만 고치고 나머지는 그대로 남긴다.</summary>
    /// <param name="a">현재 값.</param><param name="tone">탭.</param>
    /// <param name="change">축 하나를 옮긴 결과.</param>
    private static ShotAdjustment WithBalance(ShotAdjustment a, int tone, System.Func<ShotBalance, ShotBalance> change)
    {
        // ToArray gives a new array, so the Balance array of the adjustment passed in is never
        // changed. That keeps the earlier value intact for whoever still holds it. `tone` must be
        // a valid index into Balance.
        var tones = a.Balance.ToArray();
        tones[tone] = change(tones[tone]);
        return a with { Balance = tones };
    }

    /// <summary>Input 값을 고치되 나머지는 그대로 남긴다.</summary>
    private static ShotAdjustment WithLevels(ShotAdjustment a, int channel, System.Func<ShotLevels, ShotLevels> change)
    {
        // Same copy-then-replace pattern as WithBalance, for one channel's levels.
        var levels = a.Levels.ToArray();
        levels[channel] = change(levels[channel]);
        return a with { Levels = levels };
    }

    /// <summary>지금 조정의 한 채널 레벨을 바꾼다.</summary>
    private void SetLevels(int channel, System.Func<ShotLevels, ShotLevels> change)
    { var a = _adjust; if (a is not null) SetAdjust(WithLevels(a.Value, channel, change)); }

    /// <summary>지금 조정의 한 채널 커브를 바꾼다.</summary>
    private void SetCurve(int channel, (int X, int Y)[] points)
    {
        // With no adjustment open, the new points are dropped without a message.
        var a = _adjust; if (a is null) return;
        // The Curves array is copied so that the previous adjustment keeps its own curves.
        var all = a.Value.Curves.ToArray();
        all[channel] = points;
        SetAdjust(a.Value with { Curves = all });
    }

    /// <summary>이 채널에서 잡힌 어둠 · 밝음을 끝값으로 붙인다.</summary>
    /// <param name="st">이 조정의 자리.</param>
    private void AutoLevels(ShotWindow.AdjustState st)
    {
        var hists = st.Histogram;
        // Auto needs the per-channel histograms. Until they exist, it only reports that it is
        // waiting.
        if (hists is null) { StatusText.Text = "Auto · 히스토그램을 아직 세는 중입니다"; return; }

        var ch = st.Channel;
        // AutoRange gets this channel's histogram and the 0.001 argument, and returns the black
        // and white input values to use.
        var (black, white) = ShotAdjust.AutoRange(hists[ch], 0.001);
        if (st.Kind == ShotAdjustKind.Input)
        {
            // For Input adjustments, only this channel's input end points change. The output range
            // is left as it is.
            SetLevels(ch, l => l with { InBlack = black, InWhite = white });
            return;
        }
        // For curves, the result is a straight two-point curve that maps black to 0 and white to
        // 255.
        SetCurve(ch, [(black, 0), (white, 255)]);
        // The curve editor holds its own copy of the points, taken when the body was built, so the
        // body must be rebuilt to show the new curve.
        BuildAdjustBody();
    }

    /// <summary>256칸 히스토그램을 채운 도형으로 돌려준다.</summary>
    /// <param name="bins">256칸.</param>
    private static System.Windows.Media.Geometry HistogramShape(int[] bins, double w, double h)
    {
        // 하나가 다른 것들의 몇 배인 밤 사진에 선형으로 그리면 막대가 몰린다. 99%를 쓰고 넘치는 곳은 천장에 붙인다
        var sorted = bins.OrderBy(x => x).ToArray();
        // With 256 bins, the index is (int)(256 × 0.99) = 253 in ascending order, so the
        // third-largest bin sets the full height and the two larger bins are capped. The floor of
        // 1 avoids dividing by zero when every bin is empty. `bins` must not be empty, or the
        // indexing throws.
        var top = System.Math.Max(1, sorted[(int)(sorted.Length * 0.99)]);

        // The outline starts at the bottom-left corner, passes through the top of every bin, and
        // ends at the bottom-right corner. Because the figure is closed, it fills as a solid area.
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new System.Windows.Point(0, h), isFilled: true, isClosed: true);
            for (var v = 0; v < bins.Length; v++)
                c.LineTo(new System.Windows.Point(v * w / 255.0, h - (System.Math.Min(1.0, bins[v] / (double)top) * h)), true, false);
            c.LineTo(new System.Windows.Point(w, h), true, false);
        }
        // Freezing makes the geometry read-only, so it can be handed to a Path without further
        // change tracking.
        g.Freeze();
        return g;
    }

    /// <summary>가로는 Input 가로로, 세로는 그 값으로 들어가는 Output 가로로 그려, 커브를 끌면 값 · 그림이 그 즉시 바뀌고
    /// 아래 히스토그램이 보정 결과의 분포가 된다</summary>
    /// <param name="st">이 조정의 자리.</param>
    /// <remarks>끝점을 옮기거나 마우스를 놓았을 때만 다시 긋는다(움직이는 동안은 그 끝점 하나만).</remarks>
    private void AdjCurveEditor(ShotWindow.AdjustState st)
    {
        // Curve values run from 0 to 255 and are drawn on a 220-unit square. The Viewbox further
        // down scales the square for display, and GetPosition(canvas) still reports positions in
        // these 220 units.
        const double plot = 220;
        var ch = st.Channel;
        // This is a working copy that mouse handlers edit directly. The stored adjustment changes
        // only through PushCurve.
        var points = st.Value.Curves[ch].ToList();
        var canvas = new System.Windows.Controls.Canvas { Width = plot, Height = plot, Background = AdjPlot, ClipToBounds = true, Cursor = Cursors.Cross };
        var histogram = new System.Windows.Shapes.Path { Fill = Frozen(System.Windows.Media.Color.FromArgb(0x70, 0x9A, 0x9A, 0x9A)), Width = plot, Height = plot, Stretch = Stretch.Fill };
        canvas.Children.Add(histogram);
        // 4등분 격자
        for (var i = 1; i < 4; i++)
        {
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = i * plot / 4.0, X2 = i * plot / 4.0, Y1 = 0, Y2 = plot, Stroke = AdjGrid, StrokeThickness = 1 });
            canvas.Children.Add(new System.Windows.Shapes.Line { Y1 = i * plot / 4.0, Y2 = i * plot / 4.0, X1 = 0, X2 = plot, Stroke = AdjGrid, StrokeThickness = 1 });
        }
        // The dashed diagonal is the identity line, where output equals input.
        canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = plot, X2 = plot, Y2 = 0, Stroke = AdjDim, StrokeThickness = 1, StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 } });
        var curve = new System.Windows.Shapes.Polyline { Stroke = AdjCurve, StrokeThickness = 1.5 };
        canvas.Children.Add(curve);
        var handles = new List<System.Windows.Shapes.Rectangle>();
        var readout = new System.Windows.Controls.TextBlock { FontSize = 11, Foreground = AdjLabel, Margin = new Thickness(0, 4, 0, 4) };

        void UpdateCurve(int selected = -1)
        {
            // The Y axis is flipped because canvas Y grows downward. For example, the point (128,
            // 64) maps to x ≈ 110.4 and y ≈ 220 − 55.2 = 164.8.
            curve.Points = [.. points.Select(p => new System.Windows.Point(p.X * plot / 255.0, plot - (p.Y * plot / 255.0)))];
            foreach (var (h, i) in handles.Select((h, i) => (h, i)))
                h.Fill = i == selected ? System.Windows.Media.Brushes.White : Frozen(System.Windows.Media.Color.FromRgb(0x4F, 0xA3, 0xFF));
            // 읽기가 촘촘해지면 어느 핸들을 고르는지부터 놓친다. 움직이는 중엔 그 점의 값만 두고 돌린다
            readout.Text = selected >= 0
                ? $"{ShotAdjust.ChannelNames[ch]}   In {points[selected].X} → Out {points[selected].Y}"
                : $"{ShotAdjust.ChannelNames[ch]}   {points.Count}개 핸들 · 가로 Input → 세로 Output";
        }
        // Copy the list into a new array so that later drags do not change the curve already
        // stored.
        void PushCurve() => SetCurve(ch, [.. points]);

        // Fourteen screen units on the plot equal about 14 × 255 / 220 ≈ 16.2 curve units. That is
        // the radius passed to NearestPoint.
        const int TouchSlop = 14; // 이 거리 안의 핸들만 집는다
        var dragging = -1;
        var removed = false; // 이번 누름에서 지운 점. 마우스를 떼기 전엔 남은 것이 없어도 기록한다
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            var w = e.GetPosition(canvas);
            // Turn the click into curve space, with Y flipped, before looking for the nearest
            // handle within the touch radius.
            var near = NearestPoint(points, w.X * 255.0 / plot, (plot - w.Y) * 255.0 / plot, TouchSlop * 255.0 / plot);
            // Only handles that IsEdge rejects can be grabbed here. A click on an edge point falls
            // through to the add-handle path.
            if (near >= 0 && !ShotAdjust.IsEdge(points[near].X))
            {
                dragging = near;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to the canvas
                // even if the pointer leaves it during the drag.
                canvas.CaptureMouse();
                StatusText.Text = $"Adjust · 핸들을 놓으면 기록됩니다 · Delete 로 지울 수 있습니다";
                UpdateCurve(near);
                return;
            }
            // 핸들을 둘 수 없는 자리면 알리고 그만둔다
            if (!ShotAdjust.CanAddHandle([.. points], 0, 255, w.X * 255.0 / plot, st.LastToneCh, TouchSlop))
            {
                StatusText.Text = "Adjust · 여기엔 핸들을 둘 수 없습니다 · 모든 채널에서 합쳐진 색의 명암입니다";
                return;
            }
            // Round to the nearest whole value and clamp to 0–255, because a click on the border
            // can land slightly outside the range.
            var input = System.Math.Clamp((int)System.Math.Round(w.X * 255.0 / plot), 0, 255);
            var output = System.Math.Clamp((int)System.Math.Round((plot - w.Y) * 255.0 / plot), 0, 255);
            points.Add((input, output));
            // Points are kept sorted by X. The drag bounds in MouseMove depend on that order.
            points.Sort((a, b) => a.X.CompareTo(b.X));
            // FindIndex returns the first point whose X matches, so if an existing point already
            // has this input, that point is the one dragged.
            dragging = points.FindIndex(p => p.X == input);
            canvas.CaptureMouse();
            // A new handle is recorded as soon as it is placed. Drags are recorded on release.
            PushCurve();
        };
        canvas.MouseMove += (_, e) =>
        {
            // 창 전환 같은 데서 Release 를 놓치면 빈손인데 옮김 기록이 만들어진다. 어디도 눌려 있지 않으면 그만둔다
            if (e.LeftButton != MouseButtonState.Pressed) { if (dragging >= 0) { dragging = -1; canvas.ReleaseMouseCapture(); } return; }
            if (dragging < 0) return;
            var w = e.GetPosition(canvas);
            var input = System.Math.Clamp((int)System.Math.Round(w.X * 255.0 / plot), 0, 255);
            var output = System.Math.Clamp((int)System.Math.Round((plot - w.Y) * 255.0 / plot), 0, 255);
            // 끝점은 가로를 두고 세로만 옮긴다. 가운데는 양옆 사이에
            if (ShotAdjust.IsEdge(points[dragging].X)) points[dragging] = (points[dragging].X, output);
            else
            {
                // Neighbors' X values ±1 keep the dragged point strictly between them. For
                // example, neighbors at 100 and 102 pin it at 101.
                var lo = dragging == 0 ? 0 : points[dragging - 1].X + 1;
                var hi = dragging == points.Count - 1 ? 255 : points[dragging + 1].X - 1;
                // When the neighbors leave no room (lo > hi), the point is deleted. The drag ends
                // and the change is recorded, and `removed` makes sure the release records it too.
                if (lo > hi) { if (!removed) { points.RemoveAt(dragging); dragging = -1; removed = true; PushCurve(); return; } lo = 0; hi = 255; }
                points[dragging] = (System.Math.Clamp(input, lo, hi), output);
            }
            UpdateCurve(dragging);
        };
        canvas.MouseLeftButtonUp += (_, _) =>
        {
            // 놓을 때 기록한다
            if (dragging >= 0 || removed) PushCurve();
            // Reset both flags so that the next press starts clean.
            dragging = -1;
            removed = false;
            canvas.ReleaseMouseCapture();
        };
        // 값이 바뀌면 커브와 히스토그램을 다시 그린다
        st.Repaint = () => { UpdateCurve(); if (st.Histogram is { } ready) histogram.Data = HistogramShape(ready[ch], plot, plot); };
        st.Repaint();
        // The Viewbox scales the fixed 220-unit canvas uniformly, up to 320 wide, without changing
        // the coordinates the handlers use.
        AdjustBody.Children.Add(new System.Windows.Controls.Viewbox
        {
            Stretch = Stretch.Uniform, MaxWidth = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Child = new System.Windows.Controls.Border { BorderBrush = AdjGrid, BorderThickness = new Thickness(1), Child = canvas },
        });
        AdjustBody.Children.Add(readout);
    }

    // ——————————— 보드 오른쪽 클릭 메뉴 ———————————

    /// <summary>보드에 빈 메뉴를 달고, 열릴 때마다 그 자리에 맞춰 채운다.</summary>
    private void BuildBoardMenu()
    {
        // Load the saved auto-frame setting into the session flag before any menu reads it.
        ShotSession.AutoFrame = ShotHost.Shot.ShotAutoFrame;
        // The menu starts empty. OnBoardMenu refills it on every opening.
        Board.ContextMenu = new System.Windows.Controls.ContextMenu();
        Board.ContextMenuOpening += OnBoardMenu;
    }

    /// <summary>누른 자리에 따라 자르기 · 영역 · 그림 · 틀 항목을 메뉴에 채운다.</summary>
    private void OnBoardMenu(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // Items from the previous opening are cleared so that the menu reflects only the current
        // click.
        var m = Board.ContextMenu!; m.Items.Clear();
        var session = _session;
        // Setting Handled cancels the menu while no session is open or the left button is still
        // held down.
        if (session is null || System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { e.Handled = true; return; }
        if (_editor is { CanApplyCrop: true }) m.Items.Add(AxToolbar.MenuLine("자르기 적용 · 이름_crop.png 새 파일(원본은 그대로)", "Icon.Crop", () => ApplyCrop()));
        // 선택 영역이 있으면 영역 작업만 띄운다
        if (_editor is { HasArea: true } edit)
        {
            if (m.Items.Count > 0) m.Items.Add(new System.Windows.Controls.Separator());
            m.Items.Add(AxToolbar.MenuLine("레이어 복사", "Icon.Duplicate", edit.LayerViaCopy, null, "Ctrl+J"));
            m.Items.Add(AxToolbar.MenuLine("레이어 자르기", "Icon.Crop", edit.LayerViaCut, null, "Ctrl+Shift+J"));
            m.Items.Add(AxToolbar.MenuLine("지우기", "Icon.Eraser", edit.DeleteArea, null, "Del"));
            m.Items.Add(new System.Windows.Controls.Separator());
            m.Items.Add(AxToolbar.MenuLine("채우기", "Icon.Bucket", edit.FillArea));
            m.Items.Add(AxToolbar.MenuLine("외곽선 그리기", "Icon.Outline", edit.StrokeArea));
            return;
        }
        var at = Board.ToScene(System.Windows.Input.Mouse.GetPosition(Board));
        var scene = session.Scene;
        // A slack of 4 / Zoom keeps the hit margin near four screen units at any zoom. At zoom 2,
        // for example, it is 2 scene units.
        var hit = BoardImageAt(scene, at, 4.0 / Board.Zoom, session.Selection);
        // If the pointer is not over an image with a file, only frame items are offered. An empty
        // menu is cancelled.
        if (hit is null || scene.FileOf(hit) is not { } image) { AddFrameLines(m); if (m.Items.Count == 0) e.Handled = true; return; } // 그림 위가 아니면 틀 항목만 둔다
        if (m.Items.Count > 0) m.Items.Add(new System.Windows.Controls.Separator());
        // A right-click on an image that is not selected selects only that image, so the commands
        // act on what was clicked.
        if (!session.Selection.Contains(hit.Id)) session.Select([hit.Id]);
        // Look up the source path once, when the menu opens. The menu handlers reuse it and also
        // check it for null.
        var source = ImageSource(image);
        m.Items.Add(AxToolbar.MenuLine("클립보드에 복사", "Icon.Copy", () => CopyBoardImage(hit, session.Scene)));
        m.Items.Add(new System.Windows.Controls.Separator());
        var reveal = AxToolbar.MenuLine("탐색기에서 보기", "Icon.FolderOpen", () => { if (source is not null) ShellReveal.Reveal([source]); });
        var copy = AxToolbar.MenuLine("경로 복사", "Icon.Link", () => { if (source is not null) CopyPaths([source]); });
        if (source is null) foreach (var item in new[] { reveal, copy })
        {
            item.IsEnabled = false;
            item.ToolTip = "원본 파일을 찾지 못했습니다 · 클립보드에서 붙였거나 원본을 고쳐 저장했습니다";
            // Disabled items normally show no tooltip. This setting lets the reason still appear.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(item, true);
        }
        m.Items.Add(reveal);
        m.Items.Add(copy);
        AddFrameLines(m);
    }

    /// <summary>틀 자동 맞추기를 켜고 끄는 항목.</summary>
    private static System.Windows.Controls.MenuItem AutoFrameLine(ShotEditor editor)
    {
        // The action reads ShotSession.AutoFrame when clicked, so it toggles whatever the value is
        // at that moment.
        var line = AxToolbar.MenuLine("틀 자동 맞추기 · 이미지를 놓으면 바탕과 모든 이미지가 들어가게", "Icon.Fit", () => SetAutoFrame(!ShotSession.AutoFrame, editor), ShotSession.AutoFrame);
        line.ToolTip = "켜 두면 이미지를 끌어 놓거나 붙이거나 옮길 때마다 저장 틀이 바탕 그림과 모든 이미지의 위 · 아래 · 왼쪽 · 오른쪽 끝에 맞춰집니다 · 붓질 · 도형은 세지 않습니다 · 늘어난 자리는 투명";
        return line;
    }

    /// <summary>자동 맞추기를 바꾸고 설정에 남긴다. 켤 때는 지금 틀도 바로 맞춘다.</summary>
    private static void SetAutoFrame(bool on, ShotEditor editor)
    {
        ShotSession.AutoFrame = on;
        // Save the choice to the host's settings, so BuildBoardMenu can restore it next time.
        ShotHost.Shot.SetShotAutoFrame(on);
        // Turning the option on fits the frame at once. Turning it off leaves the frame as it is.
        // A null editor is tolerated.
        if (on) editor?.FitFrameToImages();
    }

    /// <summary>보드가 아닌 장면에서만 틀 항목을 붙인다.</summary>
    private void AddFrameLines(System.Windows.Controls.ItemsControl menu)
    {
        var editor = _editor;
        // Frame items appear only when there is an editor and the scene is not a board.
        if (editor is null || _session?.Scene is not { IsBoard: false }) return;
        if (menu.Items.Count > 0) menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(AutoFrameLine(editor));
        // Fit and reset need an active frame. Without one, only the auto-frame toggle is shown.
        if (!editor.FrameActive) return;
        menu.Items.Add(AxToolbar.MenuLine("틀을 내용에 맞추기 · 그림 밖에 그린 것까지 저장", "Icon.Fit", editor.FitFrameToContent));
        var reset = AxToolbar.MenuLine("틀을 원래 크기로", "Icon.Restore", editor.ResetFrame);
        // Reset is disabled while the frame already has its original size.
        reset.IsEnabled = !editor.FrameIsOriginal;
        menu.Items.Add(reset);
    }

    /// <summary>이 점에 걸리는 맨 위 그림. 없으면 null</summary>
    public static EVRARO.Shot.ShotElement? BoardImageAt(EVRARO.Shot.ShotScene scene, EVRARO.Shot.Vec2 at, double slack, System.Collections.Generic.IReadOnlySet<string> selected)
    {
        // Walk from the last element to the first and return the first image hit, so the image the
        // summary calls topmost wins over those below it.
        for (var i = scene.Elements.Length - 1; i >= 0; i--)
        {
            var e = scene.Elements[i];
            // Selection status is passed to Hit, so selected and unselected images may be
            // hit-tested differently.
            if (e.IsImage && EVRARO.Shot.ShotGeometry.Hit(e, at, slack, selected.Contains(e.Id))) return e;
        }
        return null;
    }

    /// <summary>이 그림의 원본 파일 경로. 찾지 못했으면 null</summary>
    private string? ImageSource(EVRARO.Shot.ShotImageFile file)
    {
        // A cached null is returned without a new search, so a failed lookup is not repeated. A
        // cached path is used only while the file still exists.
        if (_imageSources.TryGetValue(file.Id, out var cached) && (cached is null || File.Exists(cached))) return cached;
        // The image's byte length narrows the search before any id is compared.
        var found = FindImageSource(SaveFolder, file.Id, file.Bytes.Length);
        _imageSources[file.Id] = found;
        return found;
    }

    /// <summary>폴더 안에서 그림 파일을 id로 찾는다. 길이로 먼저 좁히고 id로 확정한다</summary>
    /// <param name="folder">뒤질 폴더. 하위 폴더까지 내려간다</param>
    /// <param name="id">그림의 id</param>
    /// <param name="length">id보다 싸게 가를 길이</param>
    public static string? FindImageSource(string folder, string id, long length)
    {
        if (!System.IO.Directory.Exists(folder)) return null;
        // Search subfolders too, and skip directories that cannot be opened instead of failing.
        var options = new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var file in new System.IO.DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            // Cheap checks come first: the file length and the lowercased extension. A file is
            // read in full only when both match.
            if (file.Length != length || !Extensions.Contains(file.Extension.ToLowerInvariant())) continue;
            try
            {
                // The first file whose id matches is returned, so if copies exist, enumeration
                // order decides which path comes back.
                if (ShotFiles.IdOf(File.ReadAllBytes(file.FullName)) == id) return file.FullName;
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { /* 못 읽는 파일은 건너뛴다 */ }
        }
        // Nothing matched, or no file could be read.
        return null;
    }
}
