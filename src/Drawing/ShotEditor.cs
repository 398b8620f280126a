/*
 * Turns mouse, key and drop input on a ShotCanvas into tool picks, style, color and size changes,
 * and shortcut commands for the editor. Changes to the scene go through the session's Do and
 * Commit, so edits to selected elements become undoable steps. With nothing selected, the same
 * setters change only the defaults for the next element drawn. The constructor wires the canvas
 * events once. Attached subscribes to the session's Changed event after a session is set on the
 * canvas, and Detaching commits typed text and unsubscribes before it is removed. Events such as
 * ToolChanged, SelectionChanged and ColorsChanged let the window refresh its panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>캔버스 위의 도구 동작 · 선택 · 색 · 글자 입력 · 모든 고침은 세션(Do·Commit)을 거친다</summary>
public partial class ShotEditor
{
    /// <summary>
    /// The fixed pair that ResetColors restores as foreground and background.
    /// </summary>
    static readonly ShotColor White = new(0xFFFFFFFFu), Black = new(0xFF000000u);
    readonly ShotCanvas _canvas;
    readonly Canvas _textLayer;
    /// <summary>선 도구만의 모양 · 화살촉, 곡선</summary>
    ShotStyle _line = new();
    /// <summary>
    /// True while Space is held: the hand cursor is shown until HandleKeyUp clears the flag and
    /// reapplies the tool cursor.
    /// </summary>
    bool _space;

    public ShotEditor(ShotCanvas canvas, Canvas textLayer)
    {
        _canvas = canvas;
        _textLayer = textLayer;
        // The canvas calls DrawOverlay while rendering, so editor previews are drawn above the
        // scene.
        canvas.Overlay = DrawOverlay;
        canvas.MouseLeftButtonDown += OnDown;
        canvas.MouseMove += OnMove;
        canvas.MouseLeftButtonUp += OnUp;
        // Losing capture without a mouse-up still ends the drag, so _drag does not stay set and
        // keep suppressing SelectionChanged.
        canvas.LostMouseCapture += (_, _) => EndDrag();
        canvas.ViewChanged += PlaceTextBox;
        canvas.AllowDrop = true;
        canvas.DragOver += (_, e) =>
        {
            // Only a file list, PNG or bitmap data shows the copy cursor; any other data is
            // refused before OnDrop can run.
            e.Effects = new[] { DataFormats.FileDrop, "PNG", DataFormats.Bitmap }.Any(e.Data.GetDataPresent) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        canvas.Drop += OnDrop;
        // Sets the Move cursor at start; no handlers are attached yet, so ToolChanged reaches
        // nobody here.
        PickTool(ShotTool.Move);
    }

    public event Action? ToolChanged;
    public event Action? SelectionChanged;
    public event Action<string>? Notice;
    public event Action? CloseRequested;
    public event Action? SaveRequested;
    /// <summary>색 고르기 창을 열어 달라 · true 면 선 색</summary>
    public event Action<bool>? ColorPopupRequested;
    public event Action? ColorsChanged;
    public event Action? BrushSizeChanged;
    public event Action? CropApplyRequested;

    ShotSession? Session => _canvas.Session;
    double Zoom => _canvas.Zoom;

    public ShotTool Tool { get; private set; } = ShotTool.Move;
    /// <summary>연필 묶음에서 고른 도구 · P 키가 고른다</summary>
    public ShotTool PencilTool { get; set; } = ShotTool.Pencil;
    /// <summary>다음에 그릴 도형의 모양새 · 선 색이 곧 전경색</summary>
    public ShotStyle Defaults { get; set; } = new();
    /// <summary>다음에 그릴 선·화살표의 모양새</summary>
    public ShotStyle LineDefaults => Defaults with { StartHead = _line.StartHead, EndHead = _line.EndHead, ArrowType = _line.ArrowType, Edges = _line.Edges };
    /// <summary>
    /// The foreground is the stroke of Defaults, so SetColors changes it by rewriting Defaults.
    /// </summary>
    public ShotColor ForegroundColor => Defaults.Stroke;
    public ShotColor BackgroundColor { get; set; } = Black;
    /// <summary>창의 스포이드가 켜졌을 때 캔버스의 표본을 받는다 (색, 다 됨)</summary>
    public Action<ShotColor?, bool>? ColorSampler { get; set; }
    public bool IsSampling { get; private set; }
    public bool SnapEnabled { get; set; }
    public AreaMode AreaOption { get; set; }
    /// <summary>새 도형의 선 굵기 · 화면 픽셀</summary>
    public double StrokeScreen { get; set; } = 4;
    /// <summary>새 번호 딱지의 지름 · 화면 픽셀</summary>
    public double StepSizeScreen { get; set; } = 28;
    public double HighlighterSize { get; set; } = 16;
    public double PencilSize { get; set; } = 4;
    public int Smoothing { get; set; } = 50;
    /// <summary>새 글자의 크기 · 화면 픽셀</summary>
    public double FontSizeScreen { get; private set; } = 20;
    /// <summary>
    /// Without a session this is an empty list, so the setters below fall back to storing defaults.
    /// </summary>
    public IReadOnlyList<ShotElement> SelectedElements => Session?.Selected ?? [];
    /// <summary>영역 작업이 겨누는 레이어 · 빈 것은 바탕, null 이면 고른 것을 따른다</summary>
    public IReadOnlySet<string>? CurrentLayers { get; private set; }
    /// <summary>
    /// _typing is non-null only while a text box is open, and it decides whether HandleKeyDown
    /// gives keys to the text box.
    /// </summary>
    public bool IsTyping => _typing != null;

    /// <summary>번호 딱지 지름(화면 픽셀) · 고른 딱지가 있으면 그 크기를 바꾼다</summary>
    public double StepSize
    {
        get => StepSizeScreen;
        set
        {
            var steps = SelectedElements.Where(e => e.Kind == ShotKind.Step).ToList();
            if (steps.Count == 0 || Session is not { } s) { StepSizeScreen = value; return; }
            // Screen pixels become scene units by dividing by Zoom, and each step is re-centred:
            // 40 px at zoom 2 gives 20, so a 30×30 step at X=100 becomes X=105, Width=20, keeping
            // its centre at 115.
            var size = value / Zoom;
            s.Do(scene => ShotEdits.Replace(scene, steps.Select(e => e with
            {
                X = e.X + (e.Width - size) / 2, Y = e.Y + (e.Height - size) / 2, Width = size, Height = size,
            })), ShotCapture.Live);
        }
    }

    /// <summary>
    /// Frozen so the shared static geometry is read-only and can be used from any thread.
    /// </summary>
    public static Geometry EyedropperIcon { get; } = Frozen(Geometry.Parse("M14.5,2.5 L17.5,5.5 L15,8 L16,9 L14.5,10.5 L13.5,9.5 L6,17 L3,17 L3,14 L10.5,6.5 L9.5,5.5 L11,4 L12,5 Z"));

    /// <summary>세션이 캔버스에 붙은 뒤 · 지난 문서의 영역·자르기를 잊는다</summary>
    public void Attached()
    {
        // Area and crop state belong to the previous document and would point into the wrong
        // scene.
        _area = _lastArea = null;
        _crop = null;
        CropSource = null;
        CurrentLayers = null;
        if (Session is { } s) s.Changed += OnSceneChanged;
        // Redraws so overlays left from the previous session disappear.
        _canvas.InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>세션이 밖(레이어 칸·메뉴)에서 바뀌어도 속성·레이어 칸이 따라가게 · 끄는 중에는 끝날 때 한 번</summary>
    void OnSceneChanged(ShotChange change)
    {
        // Skipped while dragging, so panels are not rebuilt on every mouse move.
        if (_drag == Drag.None) SelectionChanged?.Invoke();
    }

    /// <summary>세션이 떨어지기 전 · 쓰던 글자를 넣고 자르기를 끝낸다</summary>
    public void Detaching()
    {
        // Text is committed while the session is still attached, so typed text lands in it rather
        // than being lost.
        CommitText();
        EndDrag();
        if (Session is { } s) s.Changed -= OnSceneChanged;
        EndImageCrop();
        _area = null;
        CurrentLayers = null;
    }

    public void PickTool(ShotTool tool)
    {
        CommitText();
        // Remembers the last choice in the pencil group so the P key returns to it.
        if (tool is ShotTool.Pencil or ShotTool.Brush) PencilTool = tool;
        // Leaving the Crop tool ends any image crop in progress.
        if (Tool == ShotTool.Crop && tool != ShotTool.Crop) EndImageCrop();
        Tool = tool;
        _canvas.Cursor = tool switch
        {
            ShotTool.Move => null,
            ShotTool.Text => Cursors.IBeam,
            ShotTool.Bucket or ShotTool.Image or ShotTool.Web or ShotTool.Step => Cursors.Hand,
            _ => Cursors.Cross,
        };
        ToolChanged?.Invoke();
    }

    /// <summary>모양새를 바꾼다 · 고른 것이 있으면 그것을, 없으면 다음에 그릴 것을</summary>
    public void ApplyStyle(Func<ShotStyle, ShotStyle> change)
    {
        // Kept so that ColorsChanged fires only when the change actually altered the stroke color.
        var fore = ForegroundColor;
        if (Session is { Selection.Count: > 0 } s)
        {
            // 끄는 중이면 모아 두고, 아니면 앞서 모인 미리 보기(색 판·스포이드)와 함께 한 걸음으로 굳힌다
            s.Do(scene => ShotEdits.Restyle(scene, s.Selection, change, null), ShotCapture.Live);
            if (Mouse.LeftButton != MouseButtonState.Pressed) s.Commit();
            return;
        }
        // For line tools the change is applied to the merged LineDefaults. _line keeps the heads,
        // arrow type and edges, while Defaults takes the new shared fields but keeps its own
        // heads, so shape tools never pick up arrowheads.
        if (Tool is ShotTool.Line or ShotTool.Arrow or ShotTool.Elbow)
        {
            var next = change(LineDefaults);
            _line = next;
            Defaults = next with { StartHead = Defaults.StartHead, EndHead = Defaults.EndHead, ArrowType = Defaults.ArrowType, Edges = Defaults.Edges };
        }
        else Defaults = change(Defaults);
        if (fore != ForegroundColor) ColorsChanged?.Invoke();
    }

    /// <summary>굵기 단계 · paint 면 연필·형광펜 굵기(장면 픽셀), 아니면 선 굵기(화면 픽셀)</summary>
    public void SetStrokeLevel(ShotStrokeLevel level, bool paint)
    {
        // Paint widths are stored as they are (scene pixels), and line widths are divided by Zoom:
        // a level width of 8 at zoom 2 becomes 4.
        var width = ShotPick.LevelWidth(level);
        if (Session is { Selection.Count: > 0 })
        {
            ApplyStyle(s => s with { StrokeWidth = paint ? width : width / Zoom });
            return;
        }
        // With nothing selected, the current tool decides which stored size changes, and only
        // paint sizes raise BrushSizeChanged.
        if (!paint) StrokeScreen = width;
        else if (Tool == ShotTool.Highlighter) HighlighterSize = width;
        else PencilSize = width;
        if (paint) BrushSizeChanged?.Invoke();
    }

    /// <summary>글자 크기(화면 픽셀) · 고른 글자가 있으면 그것을</summary>
    public void SetFontSize(double size)
    {
        var texts = SelectedElements.Where(e => e.Kind == ShotKind.Text).ToList();
        if (texts.Count == 0 || Session is not { } s) { FontSizeScreen = size; return; }
        // Only text elements change, with the screen size divided by Zoom. Width is cleared before
        // each element is passed to Measured.
        s.Do(scene => ShotEdits.Replace(scene, texts.Select(e => Measured(e with { FontSize = size / Zoom, Width = 0 }))));
    }

    public bool IsSelected(ShotElement element) => Session?.Selection.Contains(element.Id) == true;

    public void SetColors(ShotColor fore, ShotColor back)
    {
        Defaults = Defaults with { Stroke = fore };
        BackgroundColor = back;
        ColorsChanged?.Invoke();
    }

    public void ResetColors() => SetColors(White, Black);
    /// <summary>
    /// Passes the current pair crossed, so foreground and background trade places.
    /// </summary>
    public void SwapColors() => SetColors(BackgroundColor, ForegroundColor);
    public void DoForeFill() => FillWith(ForegroundColor);
    public void DoBackFill() => FillWith(BackgroundColor);
    public void FillBackground() => FillWith(BackgroundColor);

    /// <summary>편집기의 키 · 받았으면 true</summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // While typing, only Esc and Ctrl+Enter are taken, and both commit. Every other key
        // returns false and goes to the text box.
        if (IsTyping)
        {
            if (key == Key.Escape || key == Key.Enter && mods == ModifierKeys.Control) { CommitText(); return true; }
            return false;
        }
        // 한글 입력 상태면 글쇠가 ImeProcessed 로 온다 · 도구 키(R·O·T…)가 그대로 먹게 원래 키를 본다
        if (key == Key.ImeProcessed) key = e.ImeProcessedKey;
        if (Session is null) return false;
        // Modifiers are compared exactly, so Ctrl+Alt+Z matches neither ctrl nor ctrlShift and is
        // not handled.
        bool ctrl = mods == ModifierKeys.Control, shift = mods == ModifierKeys.Shift, ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift);
        if (mods == ModifierKeys.None)
        {
            // Unmodified keys go to ToolKey first, so only keys it does not map reach the switch
            // below.
            if (ToolKey(key, false) is { } tool) { PickTool(tool); return true; }
            switch (key)
            {
                case Key.P: PickTool(PencilTool); return true;
                case Key.C: ToggleCrop(); return true;
                case Key.D: ResetColors(); return true;
                case Key.X: SwapColors(); return true;
                // Delete removes the area's contents when an area exists, and the selected
                // elements otherwise.
                case Key.Delete or Key.Back: if (HasArea) DeleteArea(); else DeleteSelection(); return true;
                // The two Enter cases are checked in order: an image crop in progress wins over
                // requesting a crop apply.
                case Key.Enter when _cropImage != null: ApplyImageCrop(); return true;
                case Key.Enter when CanApplyCrop: CropApplyRequested?.Invoke(); return true;
                case Key.Escape: Escape(); return true;
                case Key.Space: _space = true; _canvas.Cursor = Cursors.Hand; return true;
            }
        }
        if (shift && ToolKey(key, true) is { } shifted) { PickTool(shifted); return true; }
        // Shift+S asks for the stroke color popup (true) and Shift+G for the other one.
        if (shift && key is Key.S or Key.G) { ColorPopupRequested?.Invoke(key == Key.S); return true; }
        if (shift && key == Key.D1) { _canvas.FitLayer(); return true; }
        if (shift && key == Key.H) { FlipSelection(Flip.Horizontal); return true; }
        if (shift && key == Key.V) { FlipSelection(Flip.Vertical); return true; }
        if (mods == (ModifierKeys.Shift | ModifierKeys.Alt) && key == Key.C) { CopyImage(); return true; }
        if (mods == ModifierKeys.Alt && key == Key.S) { SnapEnabled = !SnapEnabled; Notice?.Invoke(SnapEnabled ? "스냅 켬" : "스냅 끔"); SelectionChanged?.Invoke(); return true; }
        if (mods == ModifierKeys.Alt && key is Key.Delete or Key.Back) { DoForeFill(); return true; }
        if (ctrl && key is Key.Delete or Key.Back) { DoBackFill(); return true; }
        // Ctrl and Ctrl+Shift each have their own table. A key missing from both gives null, and
        // the method returns false so the window can handle it. Ctrl+D clears an area when one
        // exists and duplicates the selection otherwise.
        Action? act = ctrl ? key switch
        {
            Key.Z => Undo, Key.Y => Redo, Key.C => CopySelection, Key.X => CutSelection, Key.V => PasteClipboard,
            Key.A => SelectAll, Key.D => HasArea ? SelectNone : DuplicateSelection, Key.G => Group, Key.J => LayerViaCopy,
            Key.S => () => SaveRequested?.Invoke(), Key.OemOpenBrackets => SendBackward, Key.OemCloseBrackets => BringForward,
            Key.OemPlus or Key.Add => () => ZoomBy(2), Key.OemMinus or Key.Subtract => () => ZoomBy(0.5), Key.D0 or Key.NumPad0 => _canvas.ActualSize,
            _ => null,
        } : ctrlShift ? key switch
        {
            Key.Z => Redo, Key.D => Reselect, Key.I => InverseSelection, Key.G => Ungroup, Key.L => ToggleLock, Key.J => LayerViaCut,
            Key.OemOpenBrackets => SendToBack, Key.OemCloseBrackets => BringToFront,
            Key.OemComma => () => FontStep(-1), Key.OemPeriod => () => FontStep(1),
            _ => null,
        } : null;
        act?.Invoke();
        return act != null;
    }

    /// <summary>키를 뗐다 · 스페이스로 밀던 것을 멈춘다</summary>
    public bool HandleKeyUp(KeyEventArgs e)
    {
        // Only a Space release that follows a handled Space press is taken.
        if (e.Key != Key.Space || !_space) return false;
        _space = false;
        // Re-picking the current tool restores its cursor in place of the hand.
        PickTool(Tool);
        return true;
    }

    public void ZoomBy(double factor) => _canvas.ZoomAt(factor, null);

    public void Undo()
    {
        CommitText();
        if (Session is not { CanUndo: true } s) { Notice?.Invoke("되돌릴 것이 없습니다"); return; }
        s.Undo();
        // Undo can change what is selected, so the panels are refreshed.
        SelectionChanged?.Invoke();
    }

    public void Redo()
    {
        CommitText();
        if (Session is not { CanRedo: true } s) { Notice?.Invoke("다시 할 것이 없습니다"); return; }
        s.Redo();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Shift variants give the second tool that shares a letter. P, C, D and X are not mapped here
    /// and are handled in HandleKeyDown's switch.
    /// </summary>
    static ShotTool? ToolKey(Key key, bool shift) => (key, shift) switch
    {
        (Key.V, false) => ShotTool.Move, (Key.R, false) => ShotTool.Rect, (Key.O, false) => ShotTool.Ellipse,
        (Key.A, false) => ShotTool.Arrow, (Key.L, false) => ShotTool.Line, (Key.T, false) => ShotTool.Text,
        (Key.M, false) => ShotTool.Marquee, (Key.B, false) => ShotTool.Brush, (Key.H, false) => ShotTool.Highlighter,
        (Key.E, false) => ShotTool.Eraser, (Key.I, false) => ShotTool.Eyedropper, (Key.G, false) => ShotTool.Bucket,
        (Key.N, false) => ShotTool.Step, (Key.F, false) => ShotTool.Frame, (Key.W, false) => ShotTool.Web,
        (Key.M, true) => ShotTool.Mosaic, (Key.L, true) => ShotTool.Lasso, (Key.R, true) => ShotTool.RoundRect,
        (Key.O, true) => ShotTool.Diamond, (Key.T, true) => ShotTool.Triangle, (Key.A, true) => ShotTool.Elbow,
        (Key.B, true) => ShotTool.SpeechBubble, (Key.I, true) => ShotTool.Image,
        _ => null,
    };

    /// <summary>Esc · 끌기, 영역, 자르기, 고른 것 차례로 거두고 없으면 닫기를 청한다</summary>
    void Escape()
    {
        // Each press undoes one thing: the first matching case returns, so only an empty state
        // reaches CloseRequested.
        if (_drag != Drag.None) { EndDrag(); return; }
        if (HasArea) { SelectNone(); return; }
        if (Tool == ShotTool.Crop) { EndImageCrop(); PickTool(ShotTool.Move); return; }
        if (Session is { Selection.Count: > 0 } s) { s.Select([]); SelectionChanged?.Invoke(); return; }
        CloseRequested?.Invoke();
    }

    void FontStep(int sign)
    {
        // The start size comes from the first selected text in screen pixels. One step is 4 px,
        // clamped to 8–200: font 10 at zoom 1.5 is 15, so a step up gives 19, stored as 19/1.5 in
        // scene units.
        var current = SelectedElements.FirstOrDefault(e => e.Kind == ShotKind.Text) is { } t ? t.FontSize * Zoom : FontSizeScreen;
        SetFontSize(Math.Clamp(current + sign * 4, 8, 200));
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Returns the same instance it froze, so it can be used inline in initialisers.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
