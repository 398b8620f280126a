using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EVRARO.Shot;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;

namespace EVRARO;
#pragma warning disable CA1416

/// <summary>ShotWindow · 색 팝업의 칸 추가·스포이드 단추, 고른 색 보이기와 굳히기, 편집기 만들기</summary>
public partial class ShotWindow
{
    /// <summary>
    /// Pill button that writes the current pick into slot index 5, the sixth slot, of the active
    /// color row. The label confirms for 1.2 s.
    /// </summary>
    private Button AddSwatchButton()
    {
        var idleEdge = Frozen(Color.FromRgb(0x3C, 0x3C, 0x44));
        var hoverEdge = Frozen(Color.FromRgb(0x6E, 0x8F, 0xC8));
        var idleBack = Frozen(Color.FromRgb(0x26, 0x26, 0x2B));
        var hoverBack = Frozen(Color.FromRgb(0x2E, 0x33, 0x3D));
        var idleText = Frozen(Color.FromRgb(0xB8, 0xB8, 0xC0));
        var hoverText = Brushes.White;
        var plus = new WpfPath
        {
            Data = System.Windows.Media.Geometry.Parse("M12,5V19M5,12H19"),
            Width = 8, Height = 8,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = idleText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new TextBlock
        {
            Text = "칸에 추가", FontSize = 10.5,
            Foreground = idleText, Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var chrome = new Border
        {
            Height = 20,
            Padding = new Thickness(8, 0, 9, 0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = idleEdge,
            Background = idleBack,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Children = { plus, label },
            },
        };
        // A bare ContentPresenter template drops the default button chrome, so the hover look is
        // swapped by hand in MouseEnter/MouseLeave. Focusable is false so a click leaves keyboard
        // focus where it was.
        var button = new Button
        {
            Content = chrome, Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(0), MinHeight = 0, Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "지금 색을 색 줄 6번째 칸에 넣는다 · 칸은 오른쪽 클릭으로 바꾸거나 비운다",
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            },
        };
        button.MouseEnter += (_, _) => { chrome.BorderBrush = hoverEdge; chrome.Background = hoverBack; plus.Stroke = hoverText; label.Foreground = hoverText; };
        button.MouseLeave += (_, _) => { chrome.BorderBrush = idleEdge; chrome.Background = idleBack; plus.Stroke = idleText; label.Foreground = idleText; };

        // One timer per button is reused, not one per click.
        var done = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        done.Tick += (_, _) => { label.Text = "칸에 추가"; done.Stop(); };
        button.Click += (_, _) =>
        {
            AddPickToSwatches();
            label.Text = "넣었다";
            // Stopping before starting restarts the 1.2 s interval, so repeated clicks keep the
            // label until 1.2 s after the last click.
            done.Stop();
            done.Start();
        };
        return button;
    }

    // 스포이드 단추
    private Button DropperButton()
    {
        var idleEdge = Frozen(Color.FromRgb(0x3C, 0x3C, 0x44));
        var hotEdge = Frozen(Color.FromRgb(0x6E, 0x8F, 0xC8));
        var idleBack = Frozen(Color.FromRgb(0x26, 0x26, 0x2B));
        var hotBack = Frozen(Color.FromRgb(0x2E, 0x33, 0x3D));
        var idleIcon = Frozen(Color.FromRgb(0xB8, 0xB8, 0xC0));
        var hotIcon = Brushes.White;

        var icon = new WpfPath
        {
            Data = ShotEditor.EyedropperIcon,
            Width = 13, Height = 13,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.3,
            Stroke = idleIcon,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The edge layer sits above the background but ignores hit tests, so clicks fall through
        // to the grid.
        var edge = new Border
        {
            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            BorderBrush = idleEdge, IsHitTestVisible = false,
        };
        var back = new Border { CornerRadius = new CornerRadius(4), Background = idleBack };
        var container = new Grid
        {
            Width = 24, Height = 20,
            Background = Brushes.Transparent,   // 투명하게라도 칠해야 칸 전체에서 클릭이 잡힌다
            Children = { back, edge, icon },
        };

        var button = new Button
        {
            Content = container, Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(0), MinHeight = 0, MinWidth = 0, Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "스포이드 · 켜고 그림을 누르면 그 색 · 끌면 따라온다 · 다시 누르면 끈다",
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            },
        };
        AutomationProperties.SetName(button, "스포이드");

        // Kept in a field so SetDropper can repaint this button when the dropper is toggled from
        // elsewhere.
        _dropperLook = on =>
        {
            edge.BorderBrush = on ? hotEdge : idleEdge;
            back.Background = on ? hotBack : idleBack;
            icon.Stroke = on ? hotIcon : idleIcon;
        };
        button.MouseEnter += (_, _) => _dropperLook(true);
        // Leaving restores the look that matches the dropper state, so an active dropper stays
        // highlighted.
        button.MouseLeave += (_, _) => _dropperLook(_dropperOn);
        button.Click += (_, _) =>
        {
            SetDropper(!_dropperOn);
            // The popup is set open whichever way the toggle went.
            ColorPopup.IsOpen = true;
        };
        return button;
    }

    /// <summary>스포이드를 켜고 끈다</summary>
    internal void SetDropper(bool on)
    {
        // Does nothing when the state is unchanged or there is no editor yet, so _dropperOn only
        // changes once an editor exists.
        if (on == _dropperOn || _editor == null)
        {
            return;
        }
        _dropperOn = on;
        // While on, the editor reports samples through OnColorSampled. Null detaches it.
        _editor.ColorSampler = on ? OnColorSampled : null;
        // StaysOpen keeps board clicks from closing the popup while sampling. Closing on outside
        // clicks is then done by OnDropperOutsideClick.
        ColorPopup.StaysOpen = on;
        // Removing before adding keeps the handler attached at most once.
        PreviewMouseDown -= OnDropperOutsideClick;
        if (on)
        {
            PreviewMouseDown += OnDropperOutsideClick; // 그림과 팝업 밖을 누르면 팝업을 닫는다
        }
        _dropperLook?.Invoke(on);
    }

    /// <summary>그림과 팝업 밖을 누르면 팝업을 닫는다 · 팝업 안이나 그림을 누르면 그대로 둔다</summary>
    private void OnDropperOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (!Board.IsMouseOver && !ColorPopupBody.IsMouseOver)
        {
            ColorPopup.IsOpen = false;
        }
    }

    /// <summary>캔버스가 넘겨준 표본과 다 되었다는 신호 · 끄는 동안 팝업의 색·색 이름을 따라 바꾼다</summary>
    private void OnColorSampled(ShotColor? color, bool done)
    {
        // Contract: a non-null color is a sample, and done is true on release. A null color means
        // the sample was cleared.
        if (color != null)
        {
            var live = color.Value;
            // The first sample of a drag records _sampleFrom. Later samples in the same drag must
            // not overwrite the value to restore.
            if (!_sampling)
            {
                _sampling = _sliding = true;
                _sampleFrom = _picked;   // 비우기에 돌아갈 옛 값 · 한 번만 잡는다
            }
            ShowSampled(live);           // 팝업 값은 늘 따라온다
            // During a drag the color is only previewed. On release KeepPick commits it.
            if (!done)
            {
                LivePick(live);
                return;
            }
            _sampling = false;
            KeepPick();
            return;
        }
        // A clear that arrives with no sampling in progress is ignored.
        if (!_sampling)
        {
            return;
        }
        _sampling = _sliding = false;
        ShowSampled(_sampleFrom);        // 표본이 비워지면 옛 값으로 돌아간다
        LivePick(_sampleFrom);           // 적용도 옛 값으로 되돌린다
    }

    /// <summary>표본이 잡힌 색을 팝업 값으로 놓는다</summary>
    private void ShowSampled(ShotColor color)
    {
        (_pickHue, _pickSat, _pickVal) = ToHsv(color);
        _picked = color;
        ShowPick(true);
    }

    /// <summary>지금 색을 색 줄 6번째 칸에 넣는다</summary>
    internal void AddPickToSwatches()
    {
        // Writes into whichever row _colorRowKey names, then rebuilds so the new slot shows.
        SetSwatch(_colorRowKey, 5, _picked);
        RefreshProperties();
    }

    /// <summary>누르고 끄는 동안 면 위의 자리를 넘겨준다 · 놓으면 고른 색을 굳힌다</summary>
    private void Hook(FrameworkElement surface, Action<WpfPoint> set)
    {
        surface.MouseLeftButtonDown += (_, e) =>
        {
            // Capture keeps moves arriving after the pointer leaves the surface.
            surface.CaptureMouse();
            _picking = true;
            set(e.GetPosition(surface));
            e.Handled = true;
        };
        surface.MouseMove += (_, e) =>
        {
            if (surface.IsMouseCaptured)
            {
                set(e.GetPosition(surface));
            }
        };
        // Releasing capture raises LostMouseCapture, where the pick is committed.
        surface.MouseLeftButtonUp += (_, _) => surface.ReleaseMouseCapture();
        // This also fires when capture is taken away without a button release. The _picking flag
        // makes the commit run once per press. EndColorPopup clears the same flag.
        surface.LostMouseCapture += (_, _) =>
        {
            if (_picking)
            {
                _picking = false;
                KeepPick();
            }
        };
    }

    /// <summary>색상 띠·채도 판의 표식과 미리 보기를 고른 색에 맞춘다</summary>
    private void ShowPick(bool updateHex)
    {
        if (_pickHueFill != null)
        {
            // The hue strip fill always uses full saturation and value, so it shows the pure hue.
            _pickHueFill.Color = ShotPainter.ToColor(FromHsv(_pickHue, 1, 1));
        }
        if (_pickDot != null)
        {
            Canvas.SetLeft(_pickDot, _pickSat * PickSide - 6);
            // Value 1 maps to the top edge and value 0 to the bottom, both shifted by 6.
            Canvas.SetTop(_pickDot, (1 - _pickVal) * PickSide - 6);
        }
        if (_pickHueMark != null)
        {
            Canvas.SetLeft(_pickHueMark, -2);
            // % 1 folds the ends together: hue 0 gives (1 − 0) % 1 = 0 and hue 360 gives 0, so
            // both sit at the top. Hue 180 sits at the middle.
            Canvas.SetTop(_pickHueMark, (1 - _pickHue / 360) % 1 * PickSide - 2.5);
        }
        if (_pickPreview != null)
        {
            _pickPreview.Background = new SolidColorBrush(ShotPainter.ToColor(_picked));
        }
        if (updateHex && _pickHex != null)
        {
            // TrimStart removes a leading '#' if the string has one.
            _pickHex.Text = _picked.ToString().TrimStart('#');
        }
    }

    /// <summary>고르는 동안의 색을 색 칸이나 고른 요소에 바로 보여 준다</summary>
    private void LivePick(ShotColor color)
    {
        // While a fore or back chip is being edited, only that chip is recolored and the scene is
        // left alone.
        if (_chipEdit is { } fore)
        {
            var chip = fore ? _foreChip : _backChip;
            if (chip != null)
            {
                chip.Background = new SolidColorBrush(ShotPainter.ToColor(color));
            }
            return;
        }
        // Nothing is previewed while a swatch slot is being edited or nothing is selected.
        if (_swatchEdit != null || _session is not { } session || session.Selection.IsEmpty)
        {
            return;
        }
        var target = _colorTarget;
        // Live capture is used for in-drag changes. KeepPick later calls Commit on the same
        // session.
        session.Do(scene => ShotEdits.Restyle(scene, session.Selection, st => WithColor(st, target, color), null), ShotCapture.Live, null);
    }

    /// <summary>고른 색을 굳힌다 · 색 칸, 색 줄 칸, 고른 요소 가운데 지금 고치는 곳에 넣는다</summary>
    internal void KeepPick()
    {
        // Clears the slide state so the deferred refresh in JumpToPress does not run afterwards.
        _sliding = false;
        _refreshAfterSlide = false;
        // Exactly one destination is written, in this priority: chip edit, swatch edit, then the
        // selection's target.
        if (_chipEdit is { } fore)
        {
            if (_editor is { } editor)
            {
                // Only the chip being edited changes. The other color is passed back unchanged.
                editor.SetColors(fore ? _picked : editor.ForegroundColor, fore ? editor.BackgroundColor : _picked);
            }
            return;
        }
        if (_swatchEdit is { } swatch)
        {
            SetSwatch(swatch.Item1, swatch.Item2, _picked);
            RefreshProperties();
            return;
        }
        ApplyColor(_colorTarget, _picked);
        _session?.Commit();
        // The pick is stored as text so LastPick can restore it. Storage failures are ignored and
        // the color stays applied.
        try { ShotHost.Shot.SetPick(PickKind(_colorTarget), _picked.ToString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>묶음 팝업을 닫을 때 · 스포이드를 내리고 고르던 색을 굳힌다</summary>
    internal void EndColorPopup()
    {
        // The dropper is turned off first so no sample arrives after the popup closes.
        SetDropper(false);
        if (_picking)
        {
            _picking = false;
            KeepPick();
        }
        // Clearing both edit modes makes the next popup target the selection again.
        _swatchEdit = null;
        _chipEdit = null;
    }

    /// <summary>Esc 로 팝업을 닫는다</summary>
    private void OnColorPopupKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        e.Handled = true;
        ColorPopup.IsOpen = false;
        // Keyboard focus goes back to the board after the popup closes.
        Board.Focus();
    }

    private static (double H, double S, double V) ToHsv(ShotColor c)
    {
        return Palette.ToHsv(ShotPainter.ToColor(c));
    }

    private static ShotColor FromHsv(double h, double s, double v)
    {
        var rgb = Palette.FromHsv(h, s, v);
        // Packs opaque alpha with R, G and B. For example R=0x12, G=0x34, B=0x56 gives 0xFF123456.
        return new ShotColor(0xFF000000u | ((uint)rgb.R << 16) | ((uint)rgb.G << 8) | rgb.B);
    }

    private bool ShowingBoard => _session != null && ReferenceEquals(_session, _board);
    /// <summary>
    /// Returns null for a tool that belongs to no group.
    /// </summary>
    private static ShotTool[] GroupOf(ShotTool tool) => Groups.FirstOrDefault(g => g.Contains(tool));

    /// <summary>묶음에서 고른 도구를 기억한다 · 연필 묶음이면 편집기와 설정에도 넣는다</summary>
    private void SetGroupTool(ShotTool[] group, ShotTool tool)
    {
        // Every group is remembered, but only the pencil group reaches the editor and settings.
        _groupTool[group] = tool;
        if (group != PencilGroup || _editor == null)
        {
            return;
        }
        _editor.PencilTool = tool;
        // Stored as "brush" or "pencil". BuildEditor reads anything other than "brush" as pencil.
        try { ShotHost.Shot.SetShotPencilTool(tool == ShotTool.Brush ? "brush" : "pencil"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // -------- 편집기 --------
    /// <summary>편집기를 만들고 캔버스에 연결한다</summary>
    private void BuildEditor()
    {
        _editor = new ShotEditor(Board, TextLayer);
        _editor.ToolChanged += SyncTools;
        _editor.SelectionChanged += RefreshProperties;
        _editor.Notice += text => StatusText.Text = text;
        // Close requests are ignored while the board is shown.
        _editor.CloseRequested += () => { if (!ShowingBoard) { CloseEditor(); } };
        _editor.SaveRequested += () => SaveEdited();
        _editor.ColorPopupRequested += stroke => OpenColorPopup(stroke ? ColorTarget.Stroke : ColorTarget.Fill, null);
        _editor.ColorsChanged += OnColorsChanged;
        LoadChipColors();
        _editor.CropApplyRequested += ApplyCrop;
        // Saved settings override the editor defaults only when a value was saved.
        _editor.StepSizeScreen = ShotHost.Shot.ShotStepSize ?? _editor.StepSizeScreen;
        if (ShotHost.Shot.ShotStrokeWidth is { } stroke)
        {
            _editor.StrokeScreen = stroke;
        }
        if (ShotHost.Shot.ShotHighlighterWidth is { } marker)
        {
            _editor.HighlighterSize = marker;
        }
        if ((ShotHost.Shot.ShotPencilWidth ?? ShotHost.Shot.ShotStrokeWidth) is { } ink)
        {
            _editor.PencilSize = ink;   // 연필·붓의 지난번 굵기 · 없으면 선 굵기를 이어 쓴다
        }
        if (ShotHost.Shot.ShotSmoothing is { } steady)
        {
            _editor.Smoothing = steady;
        }
        // A missing or unknown saved value falls back to the pencil.
        var pencilTool = ShotHost.Shot.ShotPencilTool == "brush" ? ShotTool.Brush : ShotTool.Pencil;
        _editor.PencilTool = pencilTool;
        _groupTool[PencilGroup] = pencilTool;
        _editor.BrushSizeChanged += () =>
        {
            // The highlighter width is saved as a stroke width, and every other tool's size is
            // saved as the pencil width.
            if (_editor.Tool == ShotTool.Highlighter) { SaveStroke(_editor.HighlighterSize, true); } else { SavePencil(_editor.PencilSize); }
            RefreshProperties();
        };
        Board.ViewChanged += () =>
        {
            ZoomText.Content = $"{Board.Zoom * 100:0}%";
            RememberBoardView();
            // The stroke slider converts widths through Board.Zoom, so panel values depend on
            // zoom. The rebuild runs only on a real zoom change, and is skipped when the selection
            // is empty or holds only speech bubbles and rounded rectangles.
            if (Board.Zoom != _propertiesZoom)
            {
                _propertiesZoom = Board.Zoom;
                var selected = _editor?.SelectedElements;
                if (selected is { Count: > 0 }
                    && !selected.All(e => e.Kind is ShotKind.SpeechBubble or ShotKind.RoundRect))
                {
                    RefreshProperties();
                }
            }
        };
        ShotBoards.Saved += OnBoardSaved;
        ShotBoards.Diverted += OnBoardDiverted;
        // Unsubscribing on close stops this window from receiving board events after it closes.
        Closed += (_, _) =>
        {
            ShotBoards.Saved -= OnBoardSaved;
            ShotBoards.Diverted -= OnBoardDiverted;
        };
        Resources["Icon.Eyedropper"] = ShotEditor.EyedropperIcon;
        BuildToolStrip();
        BuildProperties();
        BuildDocTabs();
        BuildColorDock();
    }
}
#pragma warning restore CA1416
