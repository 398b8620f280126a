/*
 * Handles copying a board image to the clipboard, the window's close path, and two colour pickers:
 * a dock in the side panel and a popup. A close request is cancelled and turned into a
 * hide-to-tray or an asynchronous quit, unless CloseQuietly has set _quiet first; in that case the
 * window really closes after saving view, text and frame state. The dock's saturation/value pad
 * and hue strip both go through DockHook, which previews the colour while dragging and commits it
 * once on release. SyncColorDock pulls the editor's or the selection's colour back into the dock
 * marks. The popup is rebuilt from scratch each time it opens, starting from a colour chosen by
 * whether a chip, a saved swatch or a style slot opened it.
 */
#pragma warning disable CS0169, CS0649
namespace EVRARO;

using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AX.Shot;

public partial class ShotWindow
{
    /// <summary>
    /// Renders the element against its scene and hands the bitmap to TryCopy. The status bar shows
    /// the pixel size only when TryCopy reports success. The listed I/O, format, argument and
    /// interop exceptions are shown as a message instead of propagating.
    /// </summary>
    void CopyBoardImage(ShotElement image, ShotScene scene)
    {
        try
        {
            BitmapSource? bitmap = ShotPainter.RenderImage(image, scene);
            if (bitmap is null)
            {
                StatusText.Text = "복사하지 못했습니다 · 그림을 읽을 수 없습니다";
                return;
            }
            if (TryCopy(bitmap)) { StatusText.Text = $"클립보드에 복사 · {bitmap.PixelWidth}×{bitmap.PixelHeight}"; }
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException
                                       or ArgumentException or ExternalException)
        {
            StatusText.Text = "복사하지 못했습니다 · " + FileErrors.Describe(ex);
        }
    }

    // WM_SYSCOMMAND · SC_CLOSE 는 트레이로 보낸다
    void NoteSystemClose(int msg, nint wParam)
    {
        // Masking with 0xFFF0 drops the low four bits of the system command, which Windows uses
        // internally, so SC_CLOSE matches whatever those bits hold. The flag only marks the next
        // close as a person's; OnClosing reads it and resets it.
        if (msg == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060) { _toTray = true; }
    }

    /// <summary>
    /// The order matters: the view and any pending text are saved before boards are flushed, and
    /// the session is detached before the frame is saved. _quiet is set just before Close so that
    /// OnClosing lets this close go through instead of cancelling it.
    /// </summary>
    public void CloseQuietly()
    {
        RememberStartView();
        _editor?.CommitText();
        RememberBoardView();
        ShotBoards.FlushAll();
        DetachSession();
        SaveFrame();
        _quiet = true;
        Close();
    }

    internal bool LastCloseByPerson { get; private set; }

    /// <summary>
    /// Unless an earlier handler has already cancelled, frame, side width and start view are saved
    /// on every close attempt. Without _quiet the close is always cancelled and replaced by a
    /// posted action that runs after this event returns. For example, the close button with the
    /// tray active sets LastCloseByPerson to true and queues ToTray. A Close call with no preceding
    /// close command queues a quit.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!e.Cancel)
        {
            SaveFrame();
            SaveSideWidth();
            RememberStartView();
        }
        if (!_quiet)
        {
            e.Cancel = true;
            LastCloseByPerson = _toTray;
            bool toTray = _toTray && ShotTray.Active;
            // Reset so that a later close not coming from the button or the system menu is not
            // treated as a person's close.
            _toTray = false;
            if (toTray) { Dispatcher.BeginInvoke(new Action(ToTray)); }
            else { Dispatcher.BeginInvoke(new Action(() => ShotHost.QuitAsync())); }
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The title-bar close button is treated the same as the system menu's close.
    /// </summary>
    void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _toTray = true;
        Close();
    }

    internal void ToTray()
    {
        Park();
        ShotTray.NoteHidden();
        AppUpdate.StartWatcherIfPending();
    }

    /// <summary>
    /// Lays out three columns: a fixed 44-wide cell for the overlapping foreground and background
    /// chips, the pad taking the remaining width, and the hue strip at its natural width. The marks
    /// are repositioned when the pad resizes, because the dot's x position depends on the pad's
    /// actual width. The open state comes from the saved setting.
    /// </summary>
    void BuildColorDock()
    {
        Grid host = ColorDockHost;
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });            // 전경·배경 칸
        host.ColumnDefinitions.Add(new ColumnDefinition());                                        // 스펙트럼 · 남는 폭
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });              // 색상 띠

        // 전경·배경이 겹쳐 한 칸에 앉는다.
        Canvas chips = new() { Width = 36, Height = 36,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        host.Children.Add(chips);
        _dockBack = DockChip(12, false, "배경색 · 눌러서 Hex · 스포이드로 고르기");
        _dockFore = DockChip(0, true, "전경색 · 눌러서 Hex · 스포이드로 고르기");

        _dockHueFill = new SolidColorBrush(Colors.Red);
        _dockPad = ColorSpectrum.Pad(0, DockPadHeight, _dockHueFill, new(0));
        _dockPad.Width = double.NaN;                                     // 칸 폭을 따른다
        Canvas padLayer = new() { IsHitTestVisible = false };
        Grid dot = new() { Width = DockDot, Height = DockDot, IsHitTestVisible = false };
        dot.Children.Add(new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), StrokeThickness = 1 });
        dot.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = 1.5, Margin = new(1) });
        _dockDotMark = dot;
        padLayer.Children.Add(dot);
        _dockPad.Children.Add(padLayer);
        Grid.SetColumn(_dockPad, 1);
        host.Children.Add(_dockPad);
        DockHook(_dockPad, ApplyFromPad);

        Canvas hueLayer = new() { IsHitTestVisible = false };
        Grid hueGrid = new()
        {
            Width = DockHueWidth, Height = DockPadHeight, Background = ColorSpectrum.HueBrush(true),
            Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 2, 0)
        };
        hueGrid.Children.Add(hueLayer);
        Border mark = new()
        {
            Width = 24, Height = 5,
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5), CornerRadius = new(2),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(mark, -2);
        _dockHueMark = mark;
        hueLayer.Children.Add(mark);
        _dockHueBar = hueGrid;
        AlignHueBar();
        Grid.SetColumn(hueGrid, 2);
        host.Children.Add(hueGrid);
        DockHook(hueGrid, ApplyFromHue);

        _dockPad.SizeChanged += (_, _) => ShowDockMarks();
        ColorCard.SizeChanged += (_, _) => AlignHueBar();
        SetColorDock(!ShotHost.Shot.ShotColorDockClosed);
    }

    void OnColorDockToggle(object sender, RoutedEventArgs e)
    {
        // Reads the current visibility rather than a stored flag. The setting stores "closed",
        // hence the inversion.
        bool open = ColorDockBody.Visibility is not Visibility.Visible;
        SetColorDock(open);
        ShotHost.Shot.SetShotColorDockClosed(!open);
    }

    void SetColorDock(bool open)
    {
        ColorDockBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Draws an upward chevron when the dock is open and a downward one when it is closed.
        ColorDockArrow.Data = Geometry.Parse(open ? "M6,15 L12,9 L18,15" : "M6,9 L12,15 L18,9");
    }

    // 자동 대상 · 채워진 모양에 선이 없으면 배경, 아니면 선
    ColorTarget? DockTarget()
    {
        // A null result means the dock drives the editor's foreground colour instead of the
        // selection. This happens with no selection, or when every selected kind is Text or
        // Speech. For example, a filled shape with a transparent stroke gives Fill, and the same
        // shape with a visible stroke gives Stroke.
        if (_session?.Selection is not { IsEmpty: false }) { return null; }
        (HashSet<ShotKind> kinds, ShotStyle style, _, _) = Targets();
        if (kinds.Count == 0 || kinds.All(k => k is ShotKind.Text or ShotKind.Speech)) { return null; }
        return style.Filled && style.Stroke.IsTransparent ? ColorTarget.Fill : ColorTarget.Stroke;
    }

    /// <summary>
    /// Pressing captures the mouse, so moves outside the surface still reach set. The target is
    /// fixed once at press and held for the whole drag. Both release and capture loss commit
    /// through DockKeep. The _dockDragging check keeps that to one commit, because
    /// ReleaseMouseCapture in the up handler raises LostMouseCapture after DockKeep has already
    /// cleared the flag.
    /// </summary>
    void DockHook(FrameworkElement surface, Action<Point, Size> set)
    {
        surface.MouseLeftButtonDown += (_, ev) =>
        {
            _dockDragging = true;
            _dockTarget = DockTarget();
            surface.CaptureMouse();
            set(ev.GetPosition(surface), surface.RenderSize);
            ev.Handled = true;
        };
        surface.MouseMove += (_, ev) =>
        {
            if (_dockDragging) { set(ev.GetPosition(surface), surface.RenderSize); }
        };
        surface.MouseLeftButtonUp += (_, _) => { if (_dockDragging) { DockKeep(); } surface.ReleaseMouseCapture(); };
        surface.LostMouseCapture += (_, _) => { if (_dockDragging) { DockKeep(); } };
    }

    // 끄는 동안 · 미리 입혀 본다
    void DockLive(ShotColor color)
    {
        // With no target, only the foreground chips preview the colour; the editor itself is
        // updated in DockKeep. With a target, each move re-applies the restyle as a pending step,
        // which DockKeep's Commit finalises.
        if (_dockTarget is not { } slot)
        {
            PaintDockChip(_dockFore, color);
            if (_foreChip is not null) { _foreChip.Background = new SolidColorBrush(ShotPainter.ToColor(color)); }
            return;
        }
        if (_session is { } session)
        {
            session.Do(scene => ShotEdits.Restyle(scene, session.Selection, st => WithColor(st, slot, color), null),
                ShotCapture.Pending, null);
        }
    }

    // 놓을 때 · 한 번만 되돌리는 층에 쌓는다
    internal void DockKeep()
    {
        _dockDragging = _sliding = false;
        _refreshAfterSlide = false;
        if (_dockTarget is { } slot)
        {
            // Applies _dockColor, the last colour set during the drag, before Commit, so the
            // committed state matches where the pointer stopped.
            ApplyColor(slot, _dockColor);
            _session?.Commit();
        }
        else
        {
            _editor?.SetColors(_dockColor, _editor.BackgroundColor);
        }
        // Clears the target so the next press decides it again from the selection at that moment.
        _dockTarget = null;
        Board.Focus();
    }

    void SyncColorDock()
    {
        // Skipped while dragging so that incoming state does not fight the pointer.
        if (_dockDragging || _editor is null) { return; }
        PaintDockChip(_dockFore, _editor.ForegroundColor);
        PaintDockChip(_dockBack, _editor.BackgroundColor);
        ShotColor shown = DockTarget() is { } slot
            ? slot == ColorTarget.Fill ? Targets().Style.Fill : Targets().Style.Stroke
            : _editor.ForegroundColor;
        // A transparent slot would give no usable hue or position, so the foreground colour is
        // shown instead.
        if (shown.IsTransparent) { shown = _editor.ForegroundColor; }
        // Returning early when the colour is unchanged keeps the chosen hue stable across repeated
        // syncs.
        if (shown == _dockColor) { return; }
        _dockColor = shown;
        (double h, double s, double v) = ToHsv(shown);
        // For example, white has s = 0, so the hue mark stays where it was instead of jumping to
        // the hue of 0.
        if (s > 0 && v > 0) { _dockHue = h; }             // 회색이면 앞서 정한 색상을 그대로 둔다
        (_dockSat, _dockVal) = (s, v);
        ShowDockMarks();
    }

    static void PaintDockChip(Border? chip, ShotColor color)
    {
        if (chip is not null) { chip.Background = new SolidColorBrush(ShotPainter.ToColor(color)); }
    }

    void ShowDockMarks()
    {
        if (_dockHueFill is null || _dockPad is null || _dockDotMark is null || _dockHueMark is null) { return; }
        // The pad's base is the pure colour of the current hue at full saturation and value.
        _dockHueFill.Color = ShotPainter.ToColor(FromHsv(_dockHue, 1, 1));
        Canvas.SetLeft(_dockDotMark, _dockSat * _dockPad.ActualWidth - 5);
        // Value 1 puts the dot at the top, and value 0 at the bottom of DockPadHeight.
        Canvas.SetTop(_dockDotMark, (1 - _dockVal) * DockPadHeight - 5);
        // The hue strip runs upward: hue 0 gives (1 − 0) % 1 = 0, the top. Hue 90 gives 0.75 of
        // the height. The 2.5 offset centres the 5-high mark.
        Canvas.SetTop(_dockHueMark, ((1 - _dockHue / 360) % 1) * DockPadHeight - 2.5);
    }

    // 열린 오른쪽 고정 칸의 색칸 자리 · 안 보이면 없다
    double? AnchorOffset(UIElement? swatch)
    {
        // Returns the swatch's Y position relative to the inspector's top, or null when the
        // inspector or the swatch is not showing.
        if (swatch is null || !_inspectorOpen || !swatch.IsVisible || !EditorInspector.IsVisible) { return null; }
        return swatch.TranslatePoint(new(0, 0), EditorInspector).Y;
    }

    // 전경 / 배경 칸을 누르면
    void OpenColorChip(bool foreground, FrameworkElement chip)
    {
        if (_editor is null || _session is null) { return; }
        _swatchEdit = null;
        // The chip path passes Stroke only as a slot; _chipEdit records whether the foreground or
        // background colour is the one being edited.
        _chipEdit = foreground;
        ShowColorPopup(ColorTarget.Stroke, null, foreground ? _editor.ForegroundColor : _editor.BackgroundColor, chip);
    }

    void OpenColorPopup(ColorTarget target, double? top)
    {
        if (_editor is null || _session is null) { return; }
        _swatchEdit = null;
        _chipEdit = null;
        ShotStyle style = Targets().Style;
        // A transparent slot starts the picker from the last pick for that target, falling back to
        // an opaque default, so the pad never opens on a colour without hue.
        ShotColor current = (target switch
        {
            ColorTarget.Stroke => style.Stroke, ColorTarget.Fill => style.Fill,
            ColorTarget.StepRing => style.StepRing, _ => style.StepInk
        }) is var c && c.IsTransparent ? LastPick(target) ?? Opaque(0xE03131) : c;
        ShowColorPopup(target, top, current);
    }

    void OpenSwatchEditor(ColorTarget target, double? top, string row, int index)
    {
        if (_editor is null || _session is null) { return; }
        _swatchEdit = (row, index);
        _chipEdit = null;
        // An empty or transparent saved swatch falls back the same way as a transparent style
        // slot.
        ShotColor color = Swatches(row)[index] is { } saved && !saved.IsTransparent
            ? saved : LastPick(target) ?? Opaque(0xE03131);
        ShowColorPopup(target, top, color);
    }

    void ShowColorPopup(ColorTarget target, double? top, ShotColor start, FrameworkElement? anchor = null)
    {
        _colorTarget = target;
        // A swatch edit keeps its own row key. Otherwise the row follows the target.
        _colorRowKey = _swatchEdit?.Row ?? RowKey(target);
        BuildColorPanel(target, start);
        if (anchor is not null)
        {
            ColorPopup.PlacementTarget = anchor;                       // 칸의 오른쪽 옆에 붙인다
            ColorPopup.Placement = PlacementMode.Right;
            ColorPopup.VerticalOffset = 0;
        }
        else if (_inspectorOpen && EditorInspector.IsVisible)
        {
            ColorPopup.PlacementTarget = EditorInspector;              // 오른쪽 판의 왼쪽에 붙인다
            ColorPopup.Placement = PlacementMode.Left;
            // The popup is lifted 12 above the given top and clamped at 0. A null top uses 40,
            // giving an offset of 28.
            ColorPopup.VerticalOffset = Math.Max(0, (top ?? 40) - 12);
        }
        else
        {
            ColorPopup.PlacementTarget = Board;
            ColorPopup.Placement = PlacementMode.Center;
            ColorPopup.VerticalOffset = 0;
        }
        ColorPopup.IsOpen = true;
        ColorPopupBody.Focus();
        // Both logical and keyboard focus are set so that key presses reach the panel rather than
        // the board.
        Keyboard.Focus(ColorPopupBody);                                // 키를 이 패널이 받는다
    }

    void BuildColorPanel(ColorTarget target, ShotColor start)
    {
        // Turns the dropper off first, so a rebuilt panel never starts in pick mode.
        SetDropper(false);
        (_pickHue, _pickSat, _pickVal) = ToHsv(start);                 // 스와치가 가리킨 색에서 시작한다
        _picked = start;
        ColorPopupBody.Width = 226;
        // Clears all children, because every open rebuilds the panel and re-creates the fields it
        // writes to.
        ColorPopupBody.Children.Clear();

        Brush muted = Frozen(Color.FromRgb(0xA8, 0xA8, 0xB0));

        DockPanel top = new() { Margin = new Thickness(0, 0, 0, 8) };   // 견본 · 스포이드 · [추가]
        _pickPreview = new Border
        {
            Width = 40, Height = 14, CornerRadius = new(3),
            BorderBrush = Frozen(Color.FromArgb(0x80, 0, 0, 0)), BorderThickness = new(1)
        };
        DockPanel.SetDock(_pickPreview, Dock.Right);
        top.Children.Add(_pickPreview);
        Button dropper = DropperButton();
        DockPanel.SetDock(dropper, Dock.Right);
        top.Children.Add(dropper);
        if (_swatchEdit is null && _chipEdit is null)                   // 칸을 고칠 때는 [추가] 가 없다
        {
            Button add = AddSwatchButton();
            DockPanel.SetDock(add, Dock.Right);
            top.Children.Add(add);
        }
        // The label is chosen in order of priority: a chip edit, then a swatch edit, then the
        // style slot.
        string what = _chipEdit is { } onFore ? (onFore ? "전경색" : "배경색")
            : _swatchEdit is { } edit ? $"{edit.Index + 1}번째 칸 색"
            : target switch
            {
                ColorTarget.Stroke => "선 색상",
                ColorTarget.Fill => "배경 색상",
                ColorTarget.StepRing => "테두리 색상",
                _ => "숫자 색상"
            };
        top.Children.Add(new TextBlock
        {
            Text = what, FontSize = 11, Foreground = muted, VerticalAlignment = VerticalAlignment.Center
        });
        ColorPopupBody.Children.Add(top);

        // 정사각 · 채도와 밝기
        _pickHueFill = new SolidColorBrush(ShotPainter.ToColor(FromHsv(_pickHue, 1, 1)));
        Grid pad = ColorSpectrum.Pad(PickSide, PickSide, _pickHueFill, new(0));
        Canvas padMarks = new() { IsHitTestVisible = false };
        pad.Children.Add(padMarks);
        _pickSquare = new Border { Child = pad, BorderBrush = Frozen(Color.FromRgb(0x30, 0x30, 0x30)), BorderThickness = new(1) };
        Grid marker = new() { Width = 12, Height = 12, IsHitTestVisible = false };
        marker.Children.Add(new Ellipse { Stroke = Frozen(Color.FromArgb(0x99, 0, 0, 0)), StrokeThickness = 1 });
        marker.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = 1.5, Margin = new(1) });
        _pickDot = marker;
        padMarks.Children.Add(marker);
        // Hook attaches pointer handling to the pad, and ApplyPad receives each position.
        Hook(pad, ApplyPad);

        // 색상 띠
        Canvas hueMarks = new() { ClipToBounds = false, IsHitTestVisible = false };
        Grid hueGrid = new()
        {
            Width = HueWidth, Height = PickSide, Background = ColorSpectrum.HueBrush(true),
            Cursor = Cursors.Hand, Margin = new Thickness(8, 1, 0, 1)
        };
        hueGrid.Children.Add(hueMarks);
        Border hueMark = new()
        {
            Width = 20, Height = 5,
            BorderBrush = Brushes.White, BorderThickness = new(1.5), CornerRadius = new(2),
            IsHitTestVisible = false
        };
        _pickHueMark = hueMark;
        hueMarks.Children.Add(hueMark);
        Hook(hueGrid, ApplyHue);

        StackPanel body = new() { Orientation = Orientation.Horizontal };
        body.Children.Add(_pickSquare);
        body.Children.Add(hueGrid);
        ColorPopupBody.Children.Add(body);

        DockPanel bottom = new() { Margin = new Thickness(0, 8, 0, 0) };   // #rrggbb
        TextBlock hash = new()
        {
            Text = "#", FontSize = 11, Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        };
        DockPanel.SetDock(hash, Dock.Left);
        bottom.Children.Add(hash);
        _pickHex = new TextBox { FontFamily = (FontFamily)FindResource("MonoFont"), ToolTip = "Hex 코드 · Enter 로 입히기" };
        // Enter reads the hex box into _picked and applies it through PickNow.
        _pickHex.KeyDown += (_, ev) => { if (ev.Key == Key.Enter) { _picked = HexBoxColor(); PickNow(false); } };
        bottom.Children.Add(_pickHex);
        ColorPopupBody.Children.Add(bottom);
        ColorPopupBody.Children.Add(new TextBlock
        {
            Text = _chipEdit is not null ? "X 전경색 ↔ 배경색 · D 기본색 · Alt+Delete · Ctrl+Delete 채우기"
                : "스포이드 단추를 켜고 그림을 누르면 그 색 · 작도 위에서 Shift+S(선) · Shift+G(배경)",
            FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Frozen(Color.FromRgb(0x80, 0x80, 0x88)),
            Margin = new Thickness(0, 8, 0, 0)
        });
        // Brings the marks, preview and hex box in line with the starting colour once everything
        // exists.
        ShowPick(true);
    }
}
