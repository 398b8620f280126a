/*
 * Turns mouse gestures on the editor canvas into scene edits. A press in OnDown picks a Drag mode
 * from the current tool, the space key and modifier keys. OnMove then updates either a draft
 * preview or a live edit, and OnUp finishes the gesture. The fields below carry state from press
 * to release. Begin captures the mouse, and EndDrag clears the draft state, commits the session
 * and releases capture. The same partial class also places an in-place TextBox for text, draws the
 * selection, crop and area overlays with eight resize handles, and snaps points and moves to
 * nearby edges and centres.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AX.Shot;

/// <summary>ShotEditor · 캔버스 위의 마우스 일과 표시, 글자 입력</summary>
public partial class ShotEditor
{
    /// <summary>
    /// The gesture in progress. With None, OnMove and OnUp return at once, so stray moves or
    /// releases do nothing.
    /// </summary>
    enum Drag { None, Draw, Ink, Move, Resize, Band, Area, Crop, Frame, Pan, Erase, Sample }

    /// <summary>
    /// Measured in screen pixels. It is the side of each drawn handle square and the hit tolerance
    /// in HandleAt, where a press within 8 pixels either way counts, so the hit zone is 16 pixels
    /// wide.
    /// </summary>
    const double HandleSize = 8;
    static readonly Brush Accent = ShotPainter.Frozen(Color.FromRgb(0x3B, 0x82, 0xF6));
    static readonly Brush Shade = ShotPainter.Frozen(Color.FromArgb(0x88, 0, 0, 0));
    /// <summary>
    /// _start is the press point in scene units. _startScreen is the same point in screen pixels,
    /// and panning moves it forward on each step.
    /// </summary>
    Drag _drag;
    Vec2 _start;
    Point _startScreen;
    /// <summary>
    /// Index 0 to 7 into Handles. Resized reads the same numbering.
    /// </summary>
    int _handle;
    /// <summary>
    /// Scene snapshot taken at press. Move and resize rebuild from it on every mouse move, so
    /// offsets are always measured from the original positions and never pile up.
    /// </summary>
    ShotScene? _dragBase;
    Box _dragBox;
    /// <summary>
    /// Point list shared by ink strokes and by marquee or lasso areas. EndDrag does not clear it,
    /// so OnUp can still read it.
    /// </summary>
    readonly List<Vec2> _ink = [];
    Box? _band;
    TextBox? _typing;
    ShotElement? _typed;
    /// <summary>
    /// _area is the committed selection area. _areaDraft is the marquee or lasso shape while it is
    /// still being dragged.
    /// </summary>
    Geometry? _area, _lastArea, _areaDraft;

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Order matters here. An open text box is committed first, and with the Text tool that
        // press only ends the editing. Next comes panning with space, then colour sampling, and
        // only after that the tool switch.
        if (Session is not { } s) return;
        _canvas.Focus();
        var screen = e.GetPosition(_canvas);
        var p = _canvas.ToScene(screen);
        _start = p;
        _startScreen = screen;
        if (_typing != null)
        {
            CommitText();
            if (Tool == ShotTool.Text) return;
        }
        if (_space) { Begin(Drag.Pan); return; }
        if (ColorSampler != null || Tool == ShotTool.Eyedropper) { IsSampling = true; Begin(Drag.Sample); Sample(p, false); return; }
        // Four screen pixels of pick tolerance, turned into scene units. At zoom 2 this is 2
        // units.
        var slack = 4 / Zoom;
        switch (Tool)
        {
            case ShotTool.Move:
                // Handles are tested before hit testing, so a handle lying over another element
                // still starts a resize.
                if (HandleAt(screen) is { } handle)
                {
                    _handle = handle;
                    _dragBase = s.Scene;
                    _dragBox = ShotPick.BoundsOf(SelectedElements)!.Value;
                    Begin(Drag.Resize);
                    return;
                }
                var hit = ShotPick.At(s.Scene, p, slack, s.Selection);
                // A double-click opens text for editing. For an unrotated, unlocked image on a
                // board, a double-click starts a crop instead.
                if (hit is { Kind: ShotKind.Text } && e.ClickCount == 2) { EditText(hit); return; }
                if (hit is { Kind: ShotKind.Image, Rotation: 0, Locked: false } && e.ClickCount == 2 && s.Scene.IsBoard) { CropImage(hit); return; }
                if (hit == null)
                {
                    // A press on empty space clears the selection unless Shift is held, then
                    // starts a band selection.
                    if (Keyboard.Modifiers != ModifierKeys.Shift) Select([]);
                    Begin(Drag.Band);
                    return;
                }
                // Clicking any member acts on its whole group. With Shift, the group is removed if
                // the clicked element was already selected and added otherwise.
                var group = ShotPick.GroupOf(s.Scene, hit);
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    Select(s.Selection.Contains(hit.Id) ? s.Selection.Except(group) : s.Selection.Union(group));
                    return;
                }
                // An element that is already selected keeps the current multi-selection, so
                // dragging it moves all of them together.
                if (!s.Selection.Contains(hit.Id)) Select(group);
                // With Alt, the selection as Expanded returns it is pasted before the move starts.
                if (Keyboard.Modifiers == ModifierKeys.Alt) PasteElements(new Clip([.. Expanded(s)], []), 0);
                // The lock check comes after the selection change. A locked element can still be
                // selected, but the move does not start.
                if (SelectedElements.Any(x => x.Locked)) { Notice?.Invoke("잠긴 도형은 옮기지 않습니다 · Ctrl+Shift+L 로 풀기"); return; }
                _dragBase = s.Scene;
                Begin(Drag.Move);
                return;
            case ShotTool.Pencil or ShotTool.Brush or ShotTool.Draw or ShotTool.Highlighter:
                _ink.Clear();
                _ink.Add(p);
                Begin(Drag.Ink);
                ShowInk();
                return;
            case ShotTool.Text:
                // New text gets an empty Id, which CommitText reads as "new". Its font size is
                // divided by Zoom so that it appears FontSizeScreen pixels tall at the current
                // zoom.
                if (ShotPick.At(s.Scene, p, slack, s.Selection) is { Kind: ShotKind.Text } text) EditText(text);
                else EditText(new ShotElement { Id = "", Kind = ShotKind.Text, X = p.X, Y = p.Y, FontSize = FontSizeScreen / Zoom, Style = Defaults });
                return;
            case ShotTool.Step:
                // Step markers are centred on the press. A 24-pixel setting at zoom 2 gives a
                // 12-unit square with X = p.X − 6.
                var size = StepSizeScreen / Zoom;
                Add(new ShotElement { Id = "", Kind = ShotKind.Step, X = p.X - size / 2, Y = p.Y - size / 2, Width = size, Height = size, Style = Defaults }, true);
                return;
            case ShotTool.Image: PlaceImageFile(p); return;
            case ShotTool.Web: PlaceWeb(p); return;
            case ShotTool.Bucket: Bucket(p); return;
            // The press point is erased too, not only the points the drag passes over.
            case ShotTool.Eraser: Begin(Drag.Erase); Erase(p); return;
            case ShotTool.Crop: Begin(Drag.Crop); return;
            case ShotTool.Frame: Begin(Drag.Frame); return;
            case ShotTool.Marquee or ShotTool.Lasso:
                _ink.Clear();
                _ink.Add(p);
                Begin(Drag.Area);
                return;
            // Every other tool draws a shape previewed by Drafted.
            default: Begin(Drag.Draw); return;
        }
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (_drag == Drag.None || Session is not { } s) return;
        var screen = e.GetPosition(_canvas);
        var p = _canvas.ToScene(screen);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (_drag)
        {
            // Pans by the screen delta since the last move and then resets the reference point, so
            // each step applies only the new movement.
            case Drag.Pan: _canvas.PanBy(screen - _startScreen); _startScreen = screen; return;
            case Drag.Sample: Sample(p, false); return;
            case Drag.Ink:
                // Points closer than 1.5 screen pixels to the last one are dropped to thin the
                // stroke. At zoom 3 that is 0.5 scene units.
                if ((p - _ink[^1]).Length * Zoom < 1.5) return;
                _ink.Add(p);
                ShowInk();
                return;
            // Lasso falls through to the shared tail below, so the band is updated and the canvas
            // is redrawn.
            case Drag.Area when Tool == ShotTool.Lasso:
                _ink.Add(p);
                _areaDraft = Lasso(_ink);
                break;
            case Drag.Move:
                // Elements come from the snapshot, and p − _start is the total offset since the
                // press. Each move therefore replaces the elements with snapshot copies shifted by
                // the snapped total.
                var moving = _dragBase!.Elements.Where(x => Picked(s, x)).ToList();
                var delta = SnapMove(ShotPick.BoundsOf(moving)!.Value, p - _start);
                s.Do(_ => ShotEdits.Replace(_dragBase, moving.Select(x => Moved(x, delta.X, delta.Y).Touched())), ShotCapture.Live);
                return;
            case Drag.Resize:
                // The pointer is snapped, then the press bounds are stretched to the new box.
                // Every picked snapshot element is scaled from _dragBox to that box.
                var to = Resized(_dragBox, _handle, Snap(p), shift);
                s.Do(_ => ShotEdits.Replace(_dragBase!, _dragBase!.Elements.Where(x => Picked(s, x)).Select(x => Scaled(x, _dragBox, to).Touched())), ShotCapture.Live);
                return;
            case Drag.Erase: Erase(p); return;
        }
        // Shared tail for Draw, Band, Crop, Frame and marquee Area. Shift squares the band only
        // while drawing.
        _band = BoxOf(_start, shift && _drag == Drag.Draw ? Square(_start, p) : p);
        if (_drag == Drag.Draw) _canvas.Draft = Drafted(_start, Snap(p), shift);
        if (_drag == Drag.Area && Tool == ShotTool.Marquee) _areaDraft = new RectangleGeometry(ShotPainter.ToRect(_band.Value));
        _canvas.InvalidateVisual();
    }

    void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == Drag.None || Session is not { } s) return;
        // These values are read before EndDrag because EndDrag clears _drag, _band, _areaDraft and
        // the canvas draft.
        var drag = _drag;
        var p = _canvas.ToScene(e.GetPosition(_canvas));
        // A release under 3 screen pixels from the press counts as a click, and then Draw, Band,
        // Crop and Frame add nothing.
        var clicked = (e.GetPosition(_canvas) - _startScreen).Length < 3;
        var draft = _canvas.Draft;
        var band = _band;
        var areaDraft = _areaDraft;
        EndDrag();
        switch (drag)
        {
            case Drag.Sample: Sample(p, true); break;
            // The ink stroke is added unselected.
            case Drag.Ink when _ink.Count > 0: AddInk(); break;
            case Drag.Draw when !clicked && draft != null: Add(draft, true); break;
            case Drag.Band when band is { } b && !clicked:
                Select(s.Selection.Union(ShotPick.Inside(s.Scene, b).SelectMany(x => ShotPick.GroupOf(s.Scene, x))));
                break;
            // 올가미는 보통 시작점 가까이에서 놓아 닫는다 · 누름인지는 그린 자리의 크기로 가린다
            case Drag.Area: SetArea(areaDraft?.Bounds is { } r && r.Width * Zoom >= 3 && r.Height * Zoom >= 3 ? areaDraft : null); break;
            case Drag.Crop when band is { } b && !clicked: SetCrop(b); break;
            case Drag.Frame when band is { } b && !clicked: SetFrame(b); break;
            // A finished move that includes images refits the frame when AutoFrame is on.
            case Drag.Move when ShotSession.AutoFrame && SelectedElements.Any(x => x.Kind == ShotKind.Image): FitFrameToImages(); break;
        }
    }

    void Begin(Drag drag)
    {
        _drag = drag;
        // Capturing the mouse keeps moves and the release arriving even when the pointer leaves
        // the canvas.
        _canvas.CaptureMouse();
    }

    void EndDrag()
    {
        // Does nothing when no drag is in progress, so the session is committed once per gesture.
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        _band = null;
        _areaDraft = null;
        _canvas.Draft = null;
        IsSampling = false;
        Session?.Commit();
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        _canvas.InvalidateVisual();
    }

    /// <summary>끌고 있는 도형 · 상자 도형은 두 점 사이, 선은 두 점을 잇는다</summary>
    ShotElement? Drafted(Vec2 a, Vec2 b, bool shift)
    {
        // Stroke width is divided by Zoom so the draft line looks StrokeScreen pixels wide at any
        // zoom.
        var line = LineDefaults with { StrokeWidth = StrokeScreen / Zoom };
        var box = BoxOf(a, shift ? Square(a, b) : b);
        var shape = Defaults with { StrokeWidth = StrokeScreen / Zoom };
        // An arrow with neither head set gets an end arrowhead, and Round edges make it curved.
        // Elbow lines always use sharp edges. Mosaic keeps Defaults without the zoom-scaled
        // stroke.
        return Tool switch
        {
            ShotTool.Line => new ShotElement { Id = "", Kind = ShotKind.Line, Points = [a, shift ? ShotPick.Snap45(a, b) : b], Style = line },
            ShotTool.Arrow => new ShotElement
            {
                Id = "", Kind = ShotKind.Arrow, Points = [a, shift ? ShotPick.Snap45(a, b) : b],
                // 도구 칸의 모양(직선·곡선)은 선 칸이 Edges 로 고른다(ShotWindow.Targets 가 화살표 도구를 선으로 본다)
                Style = (line.StartHead == ShotArrowhead.None && line.EndHead == ShotArrowhead.None ? line with { EndHead = ShotArrowhead.Arrow } : line)
                    with { ArrowType = line.Edges == ShotEdges.Round ? ShotArrowType.Curved : line.ArrowType },
            },
            ShotTool.Elbow => new ShotElement { Id = "", Kind = ShotKind.Line, Points = [.. ShotPick.Elbow(a, b)], Style = line with { Edges = ShotEdges.Sharp } },
            ShotTool.Mosaic => new ShotElement { Id = "", Kind = ShotKind.Redact, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Style = Defaults },
            _ => new ShotElement
            {
                Id = "", X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Style = shape,
                Kind = Tool switch
                {
                    ShotTool.Ellipse => ShotKind.Ellipse, ShotTool.Diamond => ShotKind.Diamond, ShotTool.Triangle => ShotKind.Triangle,
                    ShotTool.RoundRect => ShotKind.RoundRect, ShotTool.SpeechBubble => ShotKind.SpeechBubble, _ => ShotKind.Rectangle,
                },
            },
        };
    }

    void ShowInk()
    {
        // Only a preview on the canvas. The stroke joins the scene in AddInk on release.
        _canvas.Draft = InkElement(_ink);
        _canvas.InvalidateVisual();
    }

    /// <summary>
    /// The highlighter uses HighlighterSize. The other ink tools use PencilSize with Smoothing, and
    /// the Draw tool gives the Draw kind while the rest give Pencil. Opacity is forced to 100 in
    /// both cases.
    /// </summary>
    ShotElement InkElement(IReadOnlyList<Vec2> points) => Tool switch
    {
        ShotTool.Highlighter => new ShotElement { Id = "", Kind = ShotKind.Highlighter, Points = [.. points], Style = Defaults with { StrokeWidth = HighlighterSize, Opacity = 100 } },
        _ => new ShotElement { Id = "", Kind = Tool == ShotTool.Draw ? ShotKind.Draw : ShotKind.Pencil, Points = [.. points], Style = Defaults with { StrokeWidth = PencilSize, Smoothing = Smoothing, Opacity = 100 } },
    };

    void AddInk()
    {
        Add(InkElement(_ink), false);
        _ink.Clear();
    }

    /// <summary>새 요소를 장면에 넣는다 · 새 레이어 자리가 있으면 그 자리에, 없으면 맨 위에</summary>
    string? Add(ShotElement draft, bool select)
    {
        if (Session is not { } s) return null;
        string id = "";
        // The slot is read before the edit and cleared afterwards, so it applies to one added
        // element only.
        var slot = s.NewLayer;
        s.Do(scene =>
        {
            (scene, id) = scene.TakeId();
            var keys = ShotLayers.Keys(scene);
            // Inserts just after the last element whose layer key equals slot.Above. With keys [a,
            // a, b] and Above = a, LastIndexOf gives 1 and the element goes in at 2. With no slot,
            // or no match, at is 0 and the element is appended on top.
            var at = slot?.Above is { } above ? scene.Elements.Select(x => keys[x.Id]).ToList().LastIndexOf(above) + 1 : 0;
            return scene with { Elements = scene.Elements.Insert(at > 0 ? at : scene.Elements.Length, draft with { Id = id }) };
        });
        s.NewLayer = null;
        if (select) Select([id]);
        return id;
    }

    void Select(IEnumerable<string> ids)
    {
        if (Session is not { } s) return;
        // Every selection change goes through here, so SelectionChanged listeners are always
        // notified.
        s.Select(ids);
        SelectionChanged?.Invoke();
    }

    /// <summary>지나간 자리의 도형을 지운다 · 잠긴 것은 두고 바탕은 건드리지 않는다</summary>
    void Erase(Vec2 p)
    {
        if (Session is not { } s) return;
        // Skips hidden, locked and image elements. The tolerance is PencilSize / 2 in scene units
        // and is not scaled by zoom.
        var hit = s.Scene.Elements.Where(x => !x.Hidden && !x.Locked && x.Kind != ShotKind.Image && ShotGeometry.Hit(x, p, PencilSize / 2, false)).Select(x => x.Id).ToList();
        if (hit.Count > 0) s.Do(scene => ShotEdits.Remove(scene, hit), ShotCapture.Live);
    }

    /// <summary>스포이드 · 창이 받을 것이 있으면 넘기고, 아니면 전경색(Alt 면 배경색)으로</summary>
    void Sample(Vec2 p, bool done)
    {
        if (Session is not { } s) return;
        var color = ShotPainter.SampleAt(s.Scene, _canvas.BaseImage, p);
        // An external sampler receives every sample, including a null colour and the done flag,
        // and the default handling is skipped.
        if (ColorSampler is { } sampler) { sampler(color, done); return; }
        if (color is not { } c) return;
        if (Keyboard.Modifiers == ModifierKeys.Alt) BackgroundColor = c;
        else Defaults = Defaults with { Stroke = c };
        // Stays true while dragging and turns false on the release sample.
        IsSampling = !done;
        ColorsChanged?.Invoke();
        if (done) Notice?.Invoke($"{(Keyboard.Modifiers == ModifierKeys.Alt ? "배경색" : "전경색")} · {c}");
    }

    /// <summary>페인트 버킷 · 누른 도형을 전경색으로 채운다(선만 있는 것은 선 색) · 보드의 빈 곳이면 바탕을</summary>
    void Bucket(Vec2 p)
    {
        if (Session is not { } s) return;
        // A press inside the current area fills the area instead of any element.
        if (HasArea && _area!.FillContains(ShotPainter.ToPoint(p))) { FillWith(ForegroundColor); return; }
        var fore = ForegroundColor;
        // A miss or a locked hit repaints the background on a board and otherwise fills with
        // FillWith.
        if (ShotPick.At(s.Scene, p, 4 / Zoom, s.Selection) is not { Locked: false } hit)
        {
            if (s.Scene.IsBoard) s.Do(scene => scene with { Background = fore });
            else FillWith(fore);
            return;
        }
        // Line-like kinds and text get the stroke colour. Other kinds get a solid fill.
        var lineLike = hit.Kind is ShotKind.Line or ShotKind.Arrow or ShotKind.Pencil or ShotKind.Draw or ShotKind.Highlighter or ShotKind.Text or ShotKind.Step;
        s.Do(scene => ShotEdits.Restyle(scene, [hit.Id], st => lineLike ? st with { Stroke = fore } : st with { Fill = fore, FillStyle = ShotFillStyle.Solid }, null));
    }

    // -------- 글자 --------

    /// <summary>글자 칸을 그 자리에 띄운다 · Id 가 빈 것은 새 글자</summary>
    void EditText(ShotElement element)
    {
        // Any earlier edit is committed first. Skip holds the edited Id until CommitText clears
        // it.
        CommitText();
        _typed = element;
        _canvas.Skip = element.Id;
        _typing = new TextBox
        {
            Text = element.Text, AcceptsReturn = true, AcceptsTab = true, MinWidth = 40,
            Background = Brushes.Transparent, BorderThickness = new Thickness(1), BorderBrush = Accent, Padding = new Thickness(0),
            Foreground = new SolidColorBrush(ShotPainter.ToColor(element.Style.Stroke)),
            FontFamily = new FontFamily("Malgun Gothic, Segoe UI"), FontWeight = FontWeights.SemiBold,
            TextAlignment = element.Style.TextAlign switch { ShotTextAlign.Center => TextAlignment.Center, ShotTextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left },
        };
        // Added first, then placed, focused, and the caret set to the end of the text.
        _textLayer.Children.Add(_typing);
        PlaceTextBox();
        _canvas.InvalidateVisual();
        _typing.Focus();
        _typing.CaretIndex = _typing.Text.Length;
        Notice?.Invoke("글자 · Ctrl+Enter 나 Esc 로 마치기 · 바깥을 누르면 넣기");
    }

    void PlaceTextBox()
    {
        if (_typing is null || _typed is null) return;
        // Scene position is converted to screen, then offset by the canvas origin inside the text
        // layer. The −1 offsets the 1-pixel border. Placement depends on the current zoom and pan.
        var at = _canvas.ToScreen(new Vec2(_typed.X, _typed.Y));
        var origin = _canvas.TranslatePoint(new Point(0, 0), _textLayer);
        Canvas.SetLeft(_typing, origin.X + at.X - 1);
        Canvas.SetTop(_typing, origin.Y + at.Y - 1);
        // Font size is scaled by zoom with a minimum of 1.
        _typing.FontSize = Math.Max(1, _typed.FontSize * Zoom);
    }

    /// <summary>치던 글자를 장면에 넣는다 · 비었으면 새 것은 버리고 있던 것은 지운다</summary>
    public void CommitText()
    {
        // The fields are cleared before anything else, so a nested call returns at the guard.
        if (_typing is not { } box || _typed is not { } typed) return;
        _typing = null;
        _typed = null;
        _textLayer.Children.Remove(box);
        _canvas.Skip = null;
        _canvas.InvalidateVisual();
        // Trailing whitespace is trimmed. Empty new text is dropped, emptied existing text removes
        // the element, and changed text is remeasured with Width reset.
        var text = box.Text.TrimEnd();
        if (Session is not { } s) return;
        if (typed.Id == "")
        {
            if (text.Length > 0) Add(Measured(typed with { Text = text }), true);
        }
        else if (text.Length == 0) s.Do(scene => ShotEdits.Remove(scene, [typed.Id]), ShotCapture.Step, []);
        else if (text != typed.Text) s.Do(scene => ShotEdits.Replace(scene, [Measured(typed with { Text = text, Width = 0 }).Touched()]));
        _canvas.Focus();
        SelectionChanged?.Invoke();
    }

    /// <summary>글자 요소의 폭·높이를 글에 맞춘다</summary>
    static ShotElement Measured(ShotElement e)
    {
        // Measures at zero width, then rounds up and adds one. A width of 52.3 becomes 54.
        if (e.Kind != ShotKind.Text) return e;
        var formatted = ShotPainter.TextOf(e with { Width = 0 });
        return e with { Width = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace) + 1, Height = Math.Ceiling(formatted.Height) };
    }

    // -------- 표시 --------

    /// <summary>고른 것의 테두리·손잡이, 끌어 고르기, 영역, 자르기 자리</summary>
    void DrawOverlay(DrawingContext dc)
    {
        if (Session is not { } s) return;
        // Maps scene to screen by scaling by Zoom and shifting by the screen position of the scene
        // origin. With zoom 2 and origin at (10,20), the scene point (5,5) lands at (20,30).
        var view = new MatrixTransform(Zoom, 0, 0, Zoom, _canvas.ToScreen(default).X, _canvas.ToScreen(default).Y);
        var thin = new Pen(Accent, 1);
        if (_crop is { } crop && Tool == ShotTool.Crop)
        {
            var all = new RectangleGeometry(new Rect(_canvas.RenderSize));
            var hole = new RectangleGeometry(ShotPainter.ToRect(crop)) { Transform = view };
            // Shades everything outside the crop rectangle, then outlines it in white.
            dc.DrawGeometry(Shade, null, new CombinedGeometry(GeometryCombineMode.Exclude, all, hole));
            dc.DrawGeometry(null, new Pen(Brushes.White, 1), hole);
        }
        foreach (var area in new[] { _area, _areaDraft })
        {
            if (area is null) continue;
            var shown = area.Clone();
            shown.Transform = view;
            // Each area is drawn black, then with white dashes on top, so it stays visible on
            // light or dark content.
            dc.DrawGeometry(null, new Pen(Brushes.Black, 1), shown);
            dc.DrawGeometry(null, new Pen(Brushes.White, 1) { DashStyle = new DashStyle([4, 4], 0) }, shown);
        }
        if (_band is { } band && _drag is Drag.Band or Drag.Crop or Drag.Frame)
            dc.DrawRectangle(_drag == Drag.Band ? ShotPainter.Frozen(Color.FromArgb(0x22, 0x3B, 0x82, 0xF6)) : null, thin, ScreenRect(band));
        // Outlines and handles are hidden while typing and during move or resize.
        if (IsTyping || _drag is Drag.Move or Drag.Resize) return;
        var picked = SelectedElements;
        foreach (var e in picked) dc.DrawRectangle(null, thin, ScreenRect(ShotGeometry.Bounds(e)));
        // Handles appear only for the Move tool and only when nothing selected is locked, the same
        // rule HandleAt uses.
        if (picked.Count == 0 || Tool != ShotTool.Move || picked.Any(e => e.Locked)) return;
        foreach (var h in Handles(ScreenRect(ShotPick.BoundsOf(picked)!.Value)))
            dc.DrawRectangle(Brushes.White, thin, new Rect(h.X - HandleSize / 2, h.Y - HandleSize / 2, HandleSize, HandleSize));
    }

    /// <summary>
    /// Converts a scene box to screen pixels through its two opposite corners.
    /// </summary>
    Rect ScreenRect(Box b) => new(_canvas.ToScreen(b.TopLeft), _canvas.ToScreen(new Vec2(b.Right, b.Bottom)));

    /// <summary>손잡이 여덟 · 왼위부터 시계 방향</summary>
    static Point[] Handles(Rect r) =>
    [
        r.TopLeft, new(r.X + r.Width / 2, r.Y), r.TopRight, new(r.Right, r.Y + r.Height / 2),
        r.BottomRight, new(r.X + r.Width / 2, r.Bottom), r.BottomLeft, new(r.X, r.Y + r.Height / 2),
    ];

    /// <summary>
    /// Indices follow Handles: 0 top-left, 1 top, 2 top-right, 3 right, 4 bottom-right, 5 bottom, 6
    /// bottom-left, 7 left. The first handle in range wins.
    /// </summary>
    int? HandleAt(Point screen)
    {
        var picked = SelectedElements;
        if (picked.Count == 0 || picked.Any(e => e.Locked)) return null;
        var handles = Handles(ScreenRect(ShotPick.BoundsOf(picked)!.Value));
        for (var i = 0; i < handles.Length; i++)
            if (Math.Abs(handles[i].X - screen.X) <= HandleSize && Math.Abs(handles[i].Y - screen.Y) <= HandleSize) return i;
        return null;
    }

    /// <summary>
    /// Normalises two points in any order into a box with non-negative size.
    /// </summary>
    static Box BoxOf(Vec2 a, Vec2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));

    static Vec2 Square(Vec2 a, Vec2 b)
    {
        // Uses the larger span for both axes and keeps each direction. From (0,0) to (10,−4) the
        // side is 10, giving (10,−10).
        var side = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        return new(a.X + Math.Sign(b.X - a.X) * side, a.Y + Math.Sign(b.Y - a.Y) * side);
    }

    /// <summary>손잡이 handle 을 p 로 끈 새 테두리 · Shift 면 비율을 지킨다</summary>
    static Box Resized(Box b, int handle, Vec2 p, bool keepRatio)
    {
        // Each handle moves only its own edges. Side handles (odd numbers) change one axis.
        double x0 = b.X, y0 = b.Y, x1 = b.Right, y1 = b.Bottom;
        if (handle is 0 or 6 or 7) x0 = p.X;
        if (handle is 2 or 3 or 4) x1 = p.X;
        if (handle is 0 or 1 or 2) y0 = p.Y;
        if (handle is 4 or 5 or 6) y1 = p.Y;
        // The ratio is kept only for corner handles. Example: a 100×50 box at (0,0) dragged by
        // handle 4 to (150,60) gives scale max(1.5, 1.2) = 1.5, so the result is 150×75.
        if (keepRatio && b.Width > 0 && b.Height > 0 && handle % 2 == 0)
        {
            var scale = Math.Max(Math.Abs(x1 - x0) / b.Width, Math.Abs(y1 - y0) / b.Height);
            if (handle is 0 or 6) x0 = x1 - b.Width * scale; else x1 = x0 + b.Width * scale;
            if (handle is 0 or 2) y0 = y1 - b.Height * scale; else y1 = y0 + b.Height * scale;
        }
        // Dragging past the opposite edge flips the box. Each side is kept at least 1 unit.
        return new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(1, Math.Abs(x1 - x0)), Math.Max(1, Math.Abs(y1 - y0)));
    }

    /// <summary>
    /// Shifts both the position and any points.
    /// </summary>
    static ShotElement Moved(ShotElement e, double dx, double dy) => e with
    {
        X = e.X + dx, Y = e.Y + dy,
        Points = e.Points.IsDefaultOrEmpty ? e.Points : [.. e.Points.Select(p => new Vec2(p.X + dx, p.Y + dy))],
    };

    /// <summary>from 테두리 안의 요소를 to 테두리로 늘이거나 줄인다</summary>
    static ShotElement Scaled(ShotElement e, Box from, Box to)
    {
        // The 1e-6 floor avoids dividing by zero for flat selections. Text font size follows the
        // vertical factor only.
        double sx = to.Width / Math.Max(1e-6, from.Width), sy = to.Height / Math.Max(1e-6, from.Height);
        Vec2 Map(Vec2 p) => new(to.X + (p.X - from.X) * sx, to.Y + (p.Y - from.Y) * sy);
        var corner = Map(new Vec2(e.X, e.Y));
        return e with
        {
            X = corner.X, Y = corner.Y, Width = e.Width * sx, Height = e.Height * sy,
            FontSize = e.Kind == ShotKind.Text ? Math.Max(1, e.FontSize * sy) : e.FontSize,
            Points = e.Points.IsDefaultOrEmpty ? e.Points : [.. e.Points.Select(Map)],
        };
    }

    /// <summary>
    /// Control inverts SnapEnabled for as long as it is held.
    /// </summary>
    bool Snapping => SnapEnabled != Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

    /// <summary>스냅 · 다른 도형의 변·가운데, 바탕의 가장자리·가운데에 붙인다</summary>
    Vec2 Snap(Vec2 p)
    {
        // Each axis snaps on its own to the nearest line within range.
        if (!Snapping || Session is not { } s) return p;
        var (xs, ys) = SnapLines(s);
        return new(Nearest(xs, p.X) is { } x ? p.X + x : p.X, Nearest(ys, p.Y) is { } y ? p.Y + y : p.Y);
    }

    Vec2 SnapMove(Box moving, Vec2 delta)
    {
        // Tries the left, centre and right edges (and top, centre and bottom) and takes the
        // smallest correction. If nothing is in range, FirstOrDefault gives 0.
        if (!Snapping || Session is not { } s) return delta;
        var (xs, ys) = SnapLines(s);
        var dx = new[] { moving.X, moving.Center.X, moving.Right }.Select(v => Nearest(xs, v + delta.X)).OfType<double>().OrderBy(Math.Abs).FirstOrDefault();
        var dy = new[] { moving.Y, moving.Center.Y, moving.Bottom }.Select(v => Nearest(ys, v + delta.Y)).OfType<double>().OrderBy(Math.Abs).FirstOrDefault();
        return new(delta.X + dx, delta.Y + dy);
    }

    (List<double> Xs, List<double> Ys) SnapLines(ShotSession s)
    {
        // Outside boards, the base image's edges and centre are snap lines. Hidden and selected
        // elements are left out, so a moved selection never snaps to itself.
        List<double> xs = [], ys = [];
        if (!s.Scene.IsBoard) { xs.AddRange([0, s.Scene.BaseWidth / 2.0, s.Scene.BaseWidth]); ys.AddRange([0, s.Scene.BaseHeight / 2.0, s.Scene.BaseHeight]); }
        foreach (var e in s.Scene.Elements.Where(e => !e.Hidden && !s.Selection.Contains(e.Id)))
        {
            var b = ShotGeometry.Bounds(e);
            xs.AddRange([b.X, b.Center.X, b.Right]);
            ys.AddRange([b.Y, b.Center.Y, b.Bottom]);
        }
        return (xs, ys);
    }

    double? Nearest(List<double> lines, double v)
    {
        // Returns the signed offset to the closest line within 6 screen pixels. A line at 100 with
        // v = 97 at zoom 1 gives +3, and none in range gives null.
        return lines.Select(l => l - v).Where(d => Math.Abs(d) * Zoom <= 6).OrderBy(Math.Abs).Cast<double?>().FirstOrDefault();
    }
}
