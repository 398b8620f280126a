/*
 * Draws a session's scene into a WPF element and converts between screen and scene coordinates
 * using one zoom factor and one offset vector: a scene point p appears on screen at p × Zoom +
 * _offset. Attach subscribes to the session's Changed event. It then restores a saved view, fits
 * the content, or defers the fit until layout gives the element a size; Detach unsubscribes and
 * clears all per-session state. Each view change goes through Changed, which repaints and raises
 * ViewChanged. OnRender draws scene content under the zoom/offset transform and draws the editor
 * overlay afterwards in screen coordinates, while the wheel and middle-drag zoom and pan.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>편집 화면의 캔버스 · 세션의 장면을 그리고 확대·이동한다 · 화면 = 장면 × Zoom + 밀기</summary>
public partial class ShotCanvas : FrameworkElement
{
    /// <summary>
    /// Every path that sets Zoom clamps to this range, so ShowView(center, 100) ends at 32 and
    /// ZoomAt(at, 0.001) ends at 0.02.
    /// </summary>
    const double MinZoom = 0.02, MaxZoom = 32;
    static readonly Brush Backdrop = ShotPainter.Frozen(Color.FromRgb(0x1E, 0x1E, 0x1E));
    static readonly Brush Checker = MakeChecker();
    /// <summary>
    /// Bitmap cache keyed by file id and handed to the painter through PaintContext.Images; it is
    /// cleared on Attach and Detach so ids from a previous scene are not looked up again.
    /// </summary>
    readonly Dictionary<string, BitmapSource> _images = [];
    /// <summary>
    /// Screen position of the scene origin, in device-independent pixels.
    /// </summary>
    Vector _offset;
    /// <summary>
    /// Mouse position at the last middle-drag step; non-null means a pan is in progress, and
    /// OnMouseMove does nothing otherwise.
    /// </summary>
    Point? _panFrom;
    /// <summary>
    /// Set when a fit was requested before the element had a size; the first SizeChanged with a
    /// positive width consumes it and runs FitToView.
    /// </summary>
    bool _fitPending;
    BitmapSource? _basePreview;
    (string? Id, BitmapSource? Image) _imagePreview;

    public ShotCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
        FocusVisualStyle = null;
        // On a resize, the offset moves by half the size change so the scene point at the centre
        // stays centred. For example, a width change from 800 to 1000 adds 100 to _offset.X.
        SizeChanged += (_, e) =>
        {
            if (_fitPending && ActualWidth > 0) { _fitPending = false; FitToView(); return; }
            if (Session != null)
            {
                _offset += new Vector((e.NewSize.Width - e.PreviousSize.Width) / 2, (e.NewSize.Height - e.PreviousSize.Height) / 2);
                ViewChanged?.Invoke();
            }
        };
    }

    /// <summary>보기(확대·위치)가 바뀌었다</summary>
    public event Action? ViewChanged;

    public ShotSession? Session { get; private set; }
    public BitmapSource? BaseImage { get; private set; }
    public double Zoom { get; private set; } = 1;

    /// <summary>편집기의 표시 · 화면 좌표로 그린다</summary>
    internal Action<DrawingContext>? Overlay { get; set; }
    /// <summary>끌고 있는, 아직 장면에 없는 요소</summary>
    internal ShotElement? Draft { get; set; }
    /// <summary>그리지 않을 요소 · 글자 입력 중인 것</summary>
    internal string? Skip { get; set; }

    /// <summary>세션과 바탕 그림을 붙인다 · view 가 있으면 그 보기로, 없으면 화면에 맞춘다</summary>
    public void Attach(ShotSession session, BitmapSource image, (Vec2, double)? view)
    {
        // Unhooks the previous session first so its later edits no longer repaint this canvas.
        if (Session != null) Session.Changed -= OnChanged;
        Session = session;
        BaseImage = image;
        _images.Clear();
        _basePreview = null;
        _imagePreview = default;
        session.Changed += OnChanged;
        // A saved (center, zoom) pair wins. Without one, the content is fitted now, or, while
        // ActualWidth is still 0 before layout, the fit is left to the SizeChanged handler.
        if (view is var (center, zoom)) ShowView(center, zoom);
        else if (ActualWidth > 0) FitToView();
        else _fitPending = true;
        InvalidateVisual();
    }

    public void Detach()
    {
        if (Session != null) Session.Changed -= OnChanged;
        Session = null;
        BaseImage = null;
        Draft = null;
        Skip = null;
        _images.Clear();
        InvalidateVisual();
    }

    void OnChanged(ShotChange change) => InvalidateVisual();

    /// <summary>
    /// Inverse of ToScreen. With Zoom 2 and offset (100, 50), screen point (300, 250) maps to scene
    /// point (100, 100).
    /// </summary>
    public Vec2 ToScene(Point point) => new((point.X - _offset.X) / Zoom, (point.Y - _offset.Y) / Zoom);
    public Point ToScreen(Vec2 v) => new(v.X * Zoom + _offset.X, v.Y * Zoom + _offset.Y);

    /// <summary>장면의 center 를 가운데에 두고 zoom 배로 본다</summary>
    public void ShowView(Vec2 center, double zoom)
    {
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // Solves the offset so that center lands at the middle of the element. With a size of
        // 800×600, zoom 2 and center (100, 100), the offset is (200, 100).
        _offset = new Vector(ActualWidth / 2 - center.X * Zoom, ActualHeight / 2 - center.Y * Zoom);
        Changed();
    }

    /// <summary>화면의 at 을 제자리에 두고 zoom 배로</summary>
    public void ZoomAt(Point at, double zoom)
    {
        // The scene point under the cursor is read with the old zoom; the new offset is then
        // solved so the same point maps back to at, which keeps the cursor anchored.
        var fixedPoint = ToScene(at);
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _offset = new Vector(at.X - fixedPoint.X * Zoom, at.Y - fixedPoint.Y * Zoom);
        Changed();
    }

    /// <summary>지금 배율의 factor 배 · at 이 없으면 가운데를 기준으로</summary>
    public void ZoomAt(double factor, Point? at) => ZoomAt(at ?? Middle, Zoom * factor);

    /// <summary>틀(보드는 모든 요소)이 화면에 다 들어오게 · margin 만큼 띄워서</summary>
    public void FitToView(double margin = 0) => Fit(ContentBox(), margin, 1);

    /// <summary>고른 레이어가 화면에 꽉 차게 · 없으면 틀 전체</summary>
    public void FitLayer()
    {
        var picked = Session?.Selected ?? [];
        // With a selection, fits the union of the selected elements' paint bounds with a 24 px
        // margin and allows zooming up to MaxZoom, whereas FitToView never goes past 1.
        Fit(picked.Count > 0 ? picked.Select(ShotGeometry.PaintBounds).Aggregate((a, b) => a.Union(b)) : ContentBox(), 24, MaxZoom);
    }

    public void ActualSize() => ZoomAt(Middle, 1);

    /// <summary>바탕 대신 잠시 보여 줄 그림 · null 이면 되돌린다</summary>
    public void ShowBasePreview(BitmapSource? image)
    {
        _basePreview = image;
        InvalidateVisual();
    }

    /// <summary>그림 요소 fileId 대신 잠시 보여 줄 그림 · null 이면 되돌린다</summary>
    public void ShowImagePreview(string? fileId, BitmapSource? image)
    {
        _imagePreview = (fileId, image);
        InvalidateVisual();
    }

    internal void PanBy(Vector by)
    {
        _offset += by;
        Changed();
    }

    Point Middle => new(ActualWidth / 2, ActualHeight / 2);

    /// <summary>
    /// With no scene this returns a unit box. An image document returns its frame, and a board
    /// returns the union of its visible elements, or a default 800×600 box centred on the origin
    /// when nothing is shown.
    /// </summary>
    Box ContentBox()
    {
        if (Session?.Scene is not { } scene) return new(0, 0, 1, 1);
        if (!scene.IsBoard) return scene.Frame;
        var shown = scene.Elements.Where(e => !e.Hidden).Select(ShotGeometry.PaintBounds).ToList();
        return shown.Count > 0 ? shown.Aggregate((a, b) => a.Union(b)) : new(-400, -300, 800, 600);
    }

    void Fit(Box box, double margin, double most)
    {
        // Only the flag is stored here; the deferred fit later runs FitToView, not this box and
        // margin.
        if (ActualWidth <= 0 || ActualHeight <= 0) { _fitPending = true; return; }
        // Takes the smaller of the horizontal and vertical ratios, with box sides floored at 1 to
        // avoid dividing by zero. A 1000×800 view and a 2000×1000 box give min(0.5, 0.8) = 0.5.
        var zoom = Math.Min((ActualWidth - margin * 2) / Math.Max(1, box.Width), (ActualHeight - margin * 2) / Math.Max(1, box.Height));
        ShowView(box.Center, Math.Min(most, Math.Max(MinZoom, zoom)));
    }

    void Changed()
    {
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Backdrop, null, new Rect(RenderSize));
        if (Session?.Scene is not { } scene) return;
        // The `with` copies only the local scene used for drawing, so a preview hides adjustments
        // without changing the session.
        if (_basePreview != null) scene = scene with { BaseAdjustments = [] };
        if (_imagePreview.Id is { } shownId) scene = scene with { Elements = [.. scene.Elements.Select(e => e.FileId == shownId ? e with { Adjustments = [] } : e)] };
        // Everything up to the matching Pop is drawn in scene coordinates.
        dc.PushTransform(new MatrixTransform(Zoom, 0, 0, Zoom, _offset.X, _offset.Y));
        var baseImage = _basePreview ?? BaseImage;
        // On a board the background covers exactly the visible area, found by mapping the
        // element's bounds back through the transform; it is white when the scene has no
        // background.
        if (scene.IsBoard)
            dc.DrawRectangle(ShotPainter.Frozen(ShotPainter.ToColor(scene.Background ?? new ShotColor(0xFFFFFFFF))), null,
                new Rect(-_offset.X / Zoom, -_offset.Y / Zoom, ActualWidth / Zoom, ActualHeight / Zoom));
        else
        {
            dc.DrawRectangle(Checker, null, ShotPainter.ToRect(scene.Frame));
            if (baseImage != null) ShotPainter.DrawBase(dc, baseImage, scene);
        }
        var images = _images;
        // The preview replaces one entry in a copy of the cache, so _images itself keeps the real
        // bitmap.
        if (_imagePreview is { Id: { } id, Image: { } preview }) images = new(_images) { [id] = preview };
        var context = new PaintContext(baseImage, scene) { Zoom = Zoom, Images = images };
        foreach (var e in scene.Elements)
            if (e.Id != Skip) ShotPainter.Draw(dc, e, context);
        if (Draft != null) ShotPainter.Draw(dc, Draft, context);
        // The dashed outline appears only when the frame differs from the base image bounds; a pen
        // width of 1/Zoom keeps it one screen pixel wide at any zoom.
        if (!scene.IsBoard && scene.Frame != new Box(0, 0, scene.BaseWidth, scene.BaseHeight))
            dc.DrawRectangle(null, new Pen(Brushes.DeepSkyBlue, 1 / Zoom) { DashStyle = DashStyles.Dash }, ShotPainter.ToRect(scene.Frame));
        dc.Pop();
        // Runs after Pop, so the overlay draws in screen coordinates.
        Overlay?.Invoke(dc);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Session == null) return;
        // Shift pans horizontally by half the wheel delta. Otherwise the zoom is multiplied by
        // 1.0015^delta, so one 120-unit notch multiplies it by about 1.197 and the opposite notch
        // divides it by that.
        if (Keyboard.Modifiers == ModifierKeys.Shift) PanBy(new Vector(e.Delta / 2.0, 0));
        else ZoomAt(e.GetPosition(this), Zoom * Math.Pow(1.0015, e.Delta));
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || Session == null) return;
        _panFrom = e.GetPosition(this);
        // Capturing keeps move and up events arriving while the pointer is outside the element.
        CaptureMouse();
        Mouse.OverrideCursor = Cursors.ScrollAll;   // 도구 커서(Cursor)는 편집기의 것이라 건드리지 않는다
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Pans by the distance moved since the previous event and makes the current point the new
        // anchor.
        if (_panFrom is not { } from) return;
        var at = e.GetPosition(this);
        _panFrom = at;
        PanBy(at - from);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _panFrom == null) return;
        _panFrom = null;
        ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        e.Handled = true;
    }

    /// <summary>떼기 전에 잡기를 잃으면(창 바꾸기 따위) 밀기를 그친다</summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture is already gone here, so only the pan state and the cursor override are reset.
        if (_panFrom == null) return;
        _panFrom = null;
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Builds a 16×16 tile: a white square with two 8×8 light-grey squares on its diagonal.
    /// OnRender paints it under the zoom transform, so the squares scale with the zoom.
    /// </summary>
    static Brush MakeChecker()
    {
        var tiles = new GeometryGroup();
        tiles.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        tiles.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        drawing.Children.Add(new GeometryDrawing(ShotPainter.Frozen(Color.FromRgb(0xE0, 0xE0, 0xE0)), null, tiles));
        var brush = new DrawingBrush(drawing) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
        // Frozen because this one static brush is shared by every canvas instance.
        brush.Freeze();
        return brush;
    }
}
