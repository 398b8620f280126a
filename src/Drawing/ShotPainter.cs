/*
 * Turns a scene into WPF drawings and frozen bitmaps for on-screen display, saving and export.
 * Bake is the hub: it renders a chosen area at a chosen scale into a DrawingVisual, draws the base
 * picture or background, then passes every element through Draw, which dispatches on kind to a
 * per-kind painter. A PaintContext travels with each Bake and carries the zoom, a cache of decoded
 * images keyed by file id and lazily counted step numbers. Redaction calls Bake again on the
 * elements stacked beneath it, so an element's effect depends on the elements drawn before it.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// <summary>그림을 그릴 때 함께 넘기는 것 · 바탕 그림(가리기에 쓴다), 장면, 배율, 풀어 둔 그림</summary>
public sealed record PaintContext(BitmapSource? Base, ShotScene Scene)
{
    /// <summary>
    /// Scale the scene is drawn at; text painters use it as pixels-per-dip, and frame painters
    /// divide by it so lines and titles keep the same on-screen size.
    /// </summary>
    public double Zoom { get; init; } = 1;
    /// <summary>그림 파일을 풀었을 때 (파일 id, 단계, 그림) · 여기서는 그 자리에서 풀어 바로 그리므로 부르지 않는다(부르면 축소판이 끝없이 다시 구워진다)</summary>
    public Action<string, int, BitmapSource>? Decoded { get; init; }
    /// <summary>파일 id 로 풀어 둔 그림</summary>
    public Dictionary<string, BitmapSource> Images { get; init; } = [];
    /// <summary>번호 딱지 번호 · 처음 쓸 때 센다</summary>
    internal Dictionary<string, int> Steps => _steps ??= ShotGeometry.StepNumbers(Scene);
    Dictionary<string, int>? _steps;
}

/// <summary>장면을 그림으로 그린다 · 화면, 저장과 내보내기가 함께 쓴다</summary>
public static partial class ShotPainter
{
    /// <summary>한 장에 뽑는 픽셀 상한</summary>
    internal const double MaxPixels = 64_000_000;
    /// <summary>
    /// The family string lists two fonts, so WPF falls back to the second when the first is not
    /// installed.
    /// </summary>
    static readonly Typeface Face = new(new FontFamily("Malgun Gothic, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// Unpacks a 32-bit value laid out as alpha, red, green, blue from the high byte down.
    /// </summary>
    public static Color ToColor(ShotColor c) => Color.FromArgb((byte)(c.Argb >> 24), (byte)(c.Argb >> 16), (byte)(c.Argb >> 8), (byte)c.Argb);

    /// <summary>PNG 바이트를 굳힌 그림으로 푼다 · 바탕 없는 보드(null)는 1×1 빈 그림</summary>
    public static BitmapSource DecodePng(byte[]? png)
    {
        // A null input becomes a 1×1 blank PNG, so callers always get a usable image.
        using var stream = new MemoryStream(png ?? PngChunks.Blank(1, 1));
        // OnLoad reads all pixels now, which is what lets the stream be disposed when this method
        // returns.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Frames at about 96 DPI are kept; others are rebuilt at 96 DPI so one pixel draws as one
        // unit instead of being stretched by the file's DPI.
        BitmapSource image = frame.DpiX is > 95 and < 97 ? frame : Rescale96(frame);
        // Frozen so the image can be shared across threads and cached without copying.
        image.Freeze();
        return image;
    }

    /// <summary>그림을 PNG 바이트로</summary>
    public static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>바탕 그림 위에 모든 도형을 그린 그림 · 자르기가 있으면 그 자리, 없으면 틀 자리</summary>
    public static BitmapSource Render(ShotScene scene, BitmapSource? baseImage = null, double? scale = null)
        => Bake(scene, baseImage, scene.Crop ?? scene.Frame, scale ?? 1);

    /// <summary>frame 자리를 detail 배로 촘촘히 그린다 · 그림을 제 해상도로 살린다</summary>
    public static BitmapSource RenderDetail(ShotScene scene, Box frame, double detail) => Bake(scene, null, frame, detail);

    /// <summary>그림 요소가 제 픽셀을 잃지 않을 배율 · 1 이상, 픽셀 상한 안</summary>
    public static double DetailScale(ShotScene scene, IReadOnlyList<ShotElement> elements, double width, double height)
    {
        // For each image element whose file is known, the ratio of file pixel width to placed
        // width shows how far it was shrunk; the largest ratio wins, or 1 when there are no such
        // images. Example: a 2000-pixel file placed 500 wide gives 4.
        var scale = elements.Where(e => e.Kind == ShotKind.Image && e.Width > 0 && scene.FileOf(e) is not null)
            .Select(e => scene.FileOf(e)!.Width / e.Width).DefaultIfEmpty(1).Max();
        // The result is held between 1 and the pixel cap. Example: for a 4000×4000 area,
        // sqrt(64,000,000 / 16,000,000) = 2, so a wanted 4 becomes 2.
        return Math.Max(1, Math.Min(scale, Math.Sqrt(MaxPixels / Math.Max(1, width * height))));
    }

    /// <summary>그림 요소의 원래 그림</summary>
    public static BitmapSource? RenderImage(ShotElement image, ShotScene scene)
        => scene.FileOf(image) is { } file ? DecodePng(file.Bytes) : null;

    /// <summary>바탕 그림 · 배경색을 깔고 그 위에, 마스크가 있으면 그 알파만큼</summary>
    public static void DrawBase(DrawingContext dc, BitmapSource image, ShotScene scene)
    {
        var area = new Rect(0, 0, scene.BaseWidth, scene.BaseHeight);
        // The background colour goes down first, so it still shows when the base is cleared,
        // masked or partly transparent.
        if (scene.Background is { } back) dc.DrawRectangle(Frozen(ToColor(back)), null, area);
        if (scene.BaseCleared) return;
        // A stored override replaces the passed-in base picture before adjustments are applied.
        if (scene.BaseOverride is { } over) image = DecodePng(over.Bytes);
        image = Adjusted(image, scene.BaseAdjustments);
        // The mask brush uses an absolute viewport over the base area so mask pixels line up with
        // base pixels.
        if (scene.BaseMask is { } mask) dc.PushOpacityMask(new ImageBrush(DecodePng(mask.Bytes)) { ViewportUnits = BrushMappingMode.Absolute, Viewport = area });
        dc.DrawImage(image, area);
        // Popped only when a mask was pushed, keeping pushes and pops balanced.
        if (scene.BaseMask is not null) dc.Pop();
    }

    /// <summary>모자이크 자리를 한 붓으로 덮는다 · 바탕이 없는 축소판에서</summary>
    public static void DrawBlock(DrawingContext dc, ShotElement element, Brush block)
        => dc.DrawRectangle(block, null, ToRect(ShotGeometry.Bounds(element)));

    /// <summary>요소 하나를 그 모양새대로 그린다</summary>
    public static void Draw(DrawingContext dc, ShotElement e, PaintContext context)
    {
        if (e.Hidden) return;
        var s = e.Style;
        // Counts pushed opacity and transform layers so exactly that many are popped after the
        // element is drawn.
        var pushes = 0;
        // Opacity is a percentage clamped to 0–100; 100 or more pushes nothing.
        if (s.Opacity < 100) { dc.PushOpacity(Math.Clamp(s.Opacity, 0, 100) / 100.0); pushes++; }
        // Rotation is applied only to box-shaped elements; elements with points are drawn at their
        // point positions and are not rotated here. Multiples of 360 push no transform.
        if (e.Points.IsDefaultOrEmpty && e.Rotation % 360 != 0)
        {
            var c = new Box(e.X, e.Y, e.Width, e.Height).Center;
            dc.PushTransform(new RotateTransform(e.Rotation, c.X, c.Y));
            pushes++;
        }
        switch (e.Kind)
        {
            case ShotKind.Line or ShotKind.Arrow: DrawLine(dc, e); break;
            case ShotKind.Pencil or ShotKind.Draw or ShotKind.Highlighter: DrawInk(dc, e); break;
            case ShotKind.Text: DrawText(dc, e, context.Zoom); break;
            // A step whose id has no counted number is shown as 1.
            case ShotKind.Step: DrawStep(dc, e, context.Steps.GetValueOrDefault(e.Id, 1), context.Zoom); break;
            case ShotKind.Image: DrawImage(dc, e, context); break;
            case ShotKind.Redact or ShotKind.Mosaic: DrawRedact(dc, e, context); break;
            case ShotKind.Web: DrawWeb(dc, e, context.Zoom); break;
            case ShotKind.Frame: DrawFrame(dc, e, context.Zoom); break;
            default: DrawShape(dc, e); break;
        }
        for (; pushes > 0; pushes--) dc.Pop();
    }

    /// <summary>도형의 모양 · 선 위치(안·가운데·밖)를 입힌 자리로</summary>
    static Geometry ShapeGeometry(ShotElement e, double inset)
    {
        var r = ToRect(new Box(e.X, e.Y, e.Width, e.Height));
        // The box is shrunk by inset on each side, or grown when inset is negative, and width and
        // height never go below 0.
        r = new Rect(r.X + inset, r.Y + inset, Math.Max(0, r.Width - inset * 2), Math.Max(0, r.Height - inset * 2));
        var round = e.Style.Edges == ShotEdges.Round;
        return e.Kind switch
        {
            ShotKind.Ellipse => new EllipseGeometry(r),
            ShotKind.Diamond => Polyline(true, new(r.X + r.Width / 2, r.Y), new(r.Right, r.Y + r.Height / 2), new(r.X + r.Width / 2, r.Bottom), new(r.X, r.Y + r.Height / 2)),
            ShotKind.Triangle => Polyline(true, new(r.X + r.Width / 2, r.Y), new(r.Right, r.Bottom), new(r.X, r.Bottom)),
            ShotKind.RoundRect => new RectangleGeometry(r, Math.Min(r.Width, r.Height) / 4, Math.Min(r.Width, r.Height) / 4),
            ShotKind.Speech or ShotKind.SpeechBubble => Bubble(r),
            _ => round ? new RectangleGeometry(r, Math.Min(12, Math.Min(r.Width, r.Height) / 6), Math.Min(12, Math.Min(r.Width, r.Height) / 6)) : new RectangleGeometry(r),
        };
    }

    static void DrawShape(DrawingContext dc, ShotElement e)
    {
        var s = e.Style;
        // Inside shrinks the shape by half the stroke width, so the stroke stays within the box;
        // Outside grows it, so the stroke lies outside. Example: a width of 10 gives an inset of 5
        // or -5.
        var inset = s.StrokeAlign switch { ShotStrokeAlign.Inside => s.StrokeWidth / 2, ShotStrokeAlign.Outside => -s.StrokeWidth / 2, _ => 0 };
        var geometry = Rough(ShapeGeometry(e, inset), s.Roughness, e.Id, s.StrokeWidth);
        var fill = FillBrush(s);
        // Fill is painted before the stroke, so the stroke stays on top of the fill edge.
        if (fill != null) dc.DrawGeometry(fill, null, geometry);
        if (!s.Stroke.IsTransparent && s.StrokeWidth > 0) dc.DrawGeometry(null, StrokePen(s, s.StrokeWidth), geometry);
    }

    static void DrawLine(DrawingContext dc, ShotElement e)
    {
        var s = e.Style;
        var points = e.Points.Select(ToPoint).ToArray();
        if (points.Length < 2 || s.Stroke.IsTransparent) return;
        // Arrows curve by their arrow type; plain lines curve only when they have round edges and
        // exactly two points.
        var curved = e.Kind == ShotKind.Arrow ? s.ArrowType == ShotArrowType.Curved : s.Edges == ShotEdges.Round && points.Length == 2;
        var figure = new PathFigure { StartPoint = points[0] };
        if (curved && points.Length == 2)
        {
            var (a, b) = (points[0], points[1]);
            var d = b - a;
            // The control point is the midpoint pushed sideways by a quarter of the segment,
            // turned a right angle. Example: from (0,0) to (100,0), d=(100,0) and the control is
            // (50,25).
            var control = new Point((a.X + b.X) / 2 - d.Y * 0.25, (a.Y + b.Y) / 2 + d.X * 0.25);
            figure.Segments.Add(new QuadraticBezierSegment(control, b, true));
        }
        else if (curved) figure.Segments.Add(new PolyQuadraticBezierSegment(points.Skip(1), true));
        else figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
        var path = new PathGeometry([figure]);
        dc.DrawGeometry(null, StrokePen(s, s.StrokeWidth), Rough(path, s.Roughness, e.Id, s.StrokeWidth));
        // Directions are read from the drawn path, so heads follow the curve's end tangents rather
        // than the straight chord.
        path.GetPointAtFractionLength(0, out var p0, out var t0);
        path.GetPointAtFractionLength(1, out var p1, out var t1);
        DrawHead(dc, s, p1, (Vector)t1, s.EndHead);
        // The start tangent is reversed so the start head points away from the line, out of the
        // start point.
        DrawHead(dc, s, p0, new Vector(-t0.X, -t0.Y), s.StartHead);
    }

    /// <summary>화살촉 · at 에서 dir 쪽을 가리킨다</summary>
    static void DrawHead(DrawingContext dc, ShotStyle s, Point at, Vector dir, ShotArrowhead head)
    {
        // A zero direction cannot be normalized, so nothing is drawn for it.
        if (head == ShotArrowhead.None || dir.Length == 0) return;
        dir.Normalize();
        // Heads grow with the stroke but are never smaller than 8. Example: a stroke width of 4
        // gives 14.
        var size = Math.Max(8, s.StrokeWidth * 3.5);
        var side = new Vector(-dir.Y, dir.X);
        var brush = Frozen(ToColor(s.Stroke));
        var pen = new Pen(brush, s.StrokeWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // back lies size units behind the tip; side is the unit perpendicular used to spread the
        // head's wings.
        var back = at - dir * size;
        switch (head)
        {
            case ShotArrowhead.Arrow:
                // An open chevron: two wings meet at the tip and the shape is not filled.
                dc.DrawGeometry(null, pen, Polyline(false, back + side * size * 0.55, at, back - side * size * 0.55));
                break;
            case ShotArrowhead.Triangle:
                dc.DrawGeometry(brush, pen, Polyline(true, back + side * size * 0.5, at, back - side * size * 0.5));
                break;
            case ShotArrowhead.Circle:
                dc.DrawEllipse(brush, null, at, size * 0.4, size * 0.4);
                break;
            case ShotArrowhead.Bar:
                dc.DrawLine(pen, at + side * size * 0.5, at - side * size * 0.5);
                break;
        }
    }

    static void DrawInk(DrawingContext dc, ShotElement e)
    {
        var s = e.Style;
        if (e.Points.IsDefaultOrEmpty || s.Stroke.IsTransparent) return;
        var highlight = e.Kind == ShotKind.Highlighter;
        var pen = new Pen(Frozen(ToColor(s.Stroke)), s.StrokeWidth)
        {
            StartLineCap = highlight ? PenLineCap.Square : PenLineCap.Round,
            EndLineCap = highlight ? PenLineCap.Square : PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        // The highlighter is drawn at 45% opacity on top of any element opacity that Draw already
        // pushed.
        if (highlight) dc.PushOpacity(0.45);
        // A single point has no path to stroke, so it becomes a dot whose diameter is the stroke
        // width.
        if (e.Points.Length == 1) dc.DrawEllipse(pen.Brush, null, ToPoint(e.Points[0]), s.StrokeWidth / 2, s.StrokeWidth / 2);
        else dc.DrawGeometry(null, pen, InkGeometry(ShotPick.Drawn(e), true));
        if (highlight) dc.Pop();
    }

    /// <summary>손으로 그은 점들 · 부드럽게면 점 사이 가운데를 지나는 곡선</summary>
    static Geometry InkGeometry(IReadOnlyList<Vec2> points, bool smooth)
    {
        // Needs at least one point; the first point starts the figure.
        var figure = new PathFigure { StartPoint = ToPoint(points[0]) };
        if (!smooth || points.Count < 3) figure.Segments.Add(new PolyLineSegment(points.Skip(1).Select(ToPoint), true));
        else
        {
            var curve = new List<Point>();
            // Each inner point becomes a control point and the midpoint to the next point becomes
            // the curve's end, so the curve passes through midpoints. Example: for p0..p3 the list
            // is p1, mid(p1,p2), p2, mid(p2,p3).
            for (var i = 1; i < points.Count - 1; i++)
            {
                curve.Add(ToPoint(points[i]));
                curve.Add(new Point((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2));
            }
            figure.Segments.Add(new PolyQuadraticBezierSegment(curve, true));
            // A straight closing piece reaches the last point, which the midpoint curve stops
            // short of.
            figure.Segments.Add(new LineSegment(ToPoint(points[^1]), true));
        }
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>글자의 모양 · 줄바꿈 폭은 요소의 폭</summary>
    public static FormattedText TextOf(ShotElement e, double zoom = 1)
    {
        // Font size and pixels-per-dip are both at least 1, so a zero size or a zoom below 1 still
        // gives valid text.
        var text = new FormattedText(e.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face,
            Math.Max(1, e.FontSize), Frozen(ToColor(e.Style.Stroke)), Math.Max(1, zoom))
        {
            TextAlignment = e.Style.TextAlign switch { ShotTextAlign.Center => TextAlignment.Center, ShotTextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left },
        };
        // Wrapping happens only when the element has a positive width; otherwise the text runs on
        // one line per line break.
        if (e.Width > 0) text.MaxTextWidth = e.Width;
        return text;
    }

    static void DrawText(DrawingContext dc, ShotElement e, double zoom)
    {
        var text = TextOf(e, zoom);
        if (!e.Style.Fill.IsTransparent)
            dc.DrawRoundedRectangle(Frozen(ToColor(e.Style.Fill)), null, new Rect(e.X - 4, e.Y - 2, Math.Max(e.Width, text.Width) + 8, text.Height + 4), 3, 3);
        dc.DrawText(text, new Point(e.X, e.Y));
    }

    static void DrawStep(DrawingContext dc, ShotElement e, int number, double zoom)
    {
        var s = e.Style;
        // The disc radius is half the larger side, so a non-square box still gives a circle.
        var r = Math.Max(e.Width, e.Height) / 2;
        var c = new Point(e.X + e.Width / 2, e.Y + e.Height / 2);
        var ring = s.StepRing.IsTransparent || s.StepRingWidth <= 0 ? null : new Pen(Frozen(ToColor(s.StepRing)), s.StepRingWidth);
        dc.DrawEllipse(Frozen(ToColor(s.Stroke)), ring, c, r, r);
        var text = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Face, Math.Max(1, r * (number > 9 ? 0.9 : 1.1)), Frozen(ToColor(s.StepInk)), Math.Max(1, zoom));
        dc.DrawText(text, new Point(c.X - text.Width / 2, c.Y - text.Height / 2));
    }

    static void DrawImage(DrawingContext dc, ShotElement e, PaintContext context)
    {
        // Elements without a file id share the empty-string cache key.
        var id = e.FileId ?? "";
        // Decoded images are stored in context.Images, so later draws and nested redaction bakes
        // that share the dictionary decode each file only once.
        if (!context.Images.TryGetValue(id, out var bitmap))
        {
            if (context.Scene.FileOf(e) is not { } file) return;
            try { bitmap = DecodePng(file.Bytes); }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or ArgumentException) { return; }
            context.Images[id] = bitmap;
        }
        var r = ToRect(new Box(e.X, e.Y, e.Width, e.Height));
        dc.DrawImage(Adjusted(bitmap, e.Adjustments), r);
        // The border is drawn only when the style's Filled flag is set as well as a visible
        // stroke.
        if (!e.Style.Stroke.IsTransparent && e.Style.StrokeWidth > 0 && e.Style.Filled)
            dc.DrawRectangle(null, StrokePen(e.Style, e.Style.StrokeWidth), r);
    }

    /// <summary>가리기 · 그 밑에 그려진 것(바탕과 아래 요소)의 그 자리를 모자이크나 흐림으로 덮는다</summary>
    static void DrawRedact(DrawingContext dc, ShotElement e, PaintContext context)
    {
        var box = ShotGeometry.Bounds(e);
        var r = ToRect(box);
        // The source rectangle is snapped outward to whole pixels. Example: X 10.4 and Right 20.6
        // give X 10 and width 11.
        var source = new Int32Rect((int)Math.Floor(box.X), (int)Math.Floor(box.Y), (int)(Math.Ceiling(box.Right) - Math.Floor(box.X)), (int)(Math.Ceiling(box.Bottom) - Math.Floor(box.Y)));
        if (source.Width <= 0 || source.Height <= 0) return;
        // Only the elements listed before this one are kept, so the effect covers what lies
        // beneath it and not itself or anything above.
        var below = context.Scene with { Elements = [.. context.Scene.Elements.TakeWhile(x => x.Id != e.Id)] };
        // Boards get no base picture; the shared image cache is passed on so nested bakes reuse
        // decoded files.
        var part = Bake(below, below.IsBoard ? null : context.Base, new Box(source.X, source.Y, source.Width, source.Height), 1, context.Images);
        // Strength defaults to 12 when unset and is held between 2 and 80.
        var strength = Math.Clamp(e.Style.EffectStrength <= 0 ? 12 : e.Style.EffectStrength, 2, 80);
        // The patch is shrunk by the strength. Example: 120 wide at strength 12 becomes 10 pixels,
        // and drawing it back at full size makes blocks of about 12 pixels.
        var small = new TransformedBitmap(part, new ScaleTransform(Math.Max(1, source.Width / strength) / source.Width, Math.Max(1, source.Height / strength) / source.Height));
        var blur = e.Style.Effect == ShotEffect.Blur;
        var group = new DrawingGroup();
        // Nearest-neighbour scaling keeps hard mosaic blocks; high-quality scaling smooths them
        // into a blur.
        RenderOptions.SetBitmapScalingMode(group, blur ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        using (var g = group.Open()) g.DrawImage(small, new Rect(source.X, source.Y, source.Width, source.Height));
        // Elements with points are clipped to their stroked path, widened to at least 1 unit;
        // others are clipped to their box.
        dc.PushClip(e.Points.IsDefaultOrEmpty ? new RectangleGeometry(r) : InkGeometry(e.Points, false).GetWidenedPathGeometry(new Pen(null, Math.Max(1, e.Style.StrokeWidth))));
        dc.DrawDrawing(group);
        dc.Pop();
    }

    static void DrawWeb(DrawingContext dc, ShotElement e, double zoom)
    {
        var r = ToRect(new Box(e.X, e.Y, e.Width, e.Height));
        dc.DrawRoundedRectangle(Brushes.White, new Pen(Frozen(Color.FromRgb(0xC8, 0xC8, 0xC8)), 1), r, 8, 8);
        // The font size is fixed at 14 and the text is cut off with an ellipsis inside a box
        // padded 12 units left and right and 8 above and below.
        var text = new FormattedText("🌐 " + e.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, 14,
            Frozen(Color.FromRgb(0x1A, 0x5F, 0xB4)), Math.Max(1, zoom)) { MaxTextWidth = Math.Max(1, r.Width - 24), MaxTextHeight = Math.Max(1, r.Height - 16), Trimming = TextTrimming.CharacterEllipsis };
        dc.DrawText(text, new Point(r.X + 12, r.Y + 8));
    }

    static void DrawFrame(DrawingContext dc, ShotElement e, double zoom)
    {
        var r = ToRect(new Box(e.X, e.Y, e.Width, e.Height));
        var fill = FillBrush(e.Style);
        // The border width is divided by zoom, floored at 0.01, so it stays about one screen pixel
        // at any zoom.
        dc.DrawRectangle(fill, new Pen(Frozen(Color.FromRgb(0xB0, 0xB0, 0xB0)), 1 / Math.Max(0.01, zoom)), r);
        if (string.IsNullOrEmpty(e.Text)) return;
        var title = new FormattedText(e.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, 12 / Math.Max(0.01, zoom),
            Frozen(Color.FromRgb(0x90, 0x90, 0x90)), Math.Max(1, zoom));
        // The title sits above the frame, 2 screen pixels clear of its top edge.
        dc.DrawText(title, new Point(r.X, r.Y - title.Height - 2 / Math.Max(0.01, zoom)));
    }

    /// <summary>at 자리에 보이는 색 · 바탕과 도형을 함께 · 장면 밖이면 null</summary>
    public static ShotColor? SampleAt(ShotScene scene, BitmapSource? baseImage, Vec2 at)
    {
        // Boards have no edge, so any point is sampled; other scenes return null outside their
        // frame.
        if (!scene.IsBoard && !scene.Frame.Contains(at)) return null;
        var pixel = new byte[4];
        // A 1×1 bake at scale 1 gives the composited colour of that single pixel.
        Bake(scene, scene.IsBoard ? null : baseImage, new Box(Math.Floor(at.X), Math.Floor(at.Y), 1, 1), 1).CopyPixels(pixel, 4, 0);
        // A fully transparent pixel reports the scene background, which may itself be null.
        if (pixel[3] == 0) return scene.Background;
        var a = pixel[3];
        // Pbgra32 stores premultiplied blue, green, red, alpha, so each channel is divided back by
        // alpha. Example: red 64 at alpha 128 gives 127; the result is always opaque.
        return new ShotColor(0xFF000000u | (uint)(pixel[2] * 255 / a) << 16 | (uint)(pixel[1] * 255 / a) << 8 | (uint)(pixel[0] * 255 / a));
    }

    /// <summary>장면의 area 자리를 scale 배 그림으로 굳힌다</summary>
    static BitmapSource Bake(ShotScene scene, BitmapSource? baseImage, Box area, double scale, Dictionary<string, BitmapSource>? images = null)
    {
        // The scale is capped so the output never exceeds MaxPixels. Example: a 10000×10000 area
        // allows at most sqrt(0.64) = 0.8.
        scale = Math.Min(scale, Math.Sqrt(MaxPixels / Math.Max(1, area.Width * area.Height)));
        // Sizes are rounded up and never below 1, since a bitmap cannot be 0 pixels wide.
        var w = Math.Max(1, (int)Math.Ceiling(area.Width * scale));
        var h = Math.Max(1, (int)Math.Ceiling(area.Height * scale));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        var context = new PaintContext(baseImage, scene) { Zoom = scale, Images = images ?? [] };
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            // Scale is pushed before the translate, so area's top-left maps to the bitmap's origin
            // and distances are then multiplied by scale.
            dc.PushTransform(new TranslateTransform(-area.X, -area.Y));
            if (baseImage != null) DrawBase(dc, baseImage, scene);
            else if (scene.Background is { } back) dc.DrawRectangle(Frozen(ToColor(back)), null, ToRect(area));
            foreach (var e in scene.Elements) Draw(dc, e, context);
        }
        // 96 DPI makes one device-independent unit equal one output pixel.
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>조정 레이어를 입힌 그림 · 같은 스택과 그림이면 지난 결과를 쓴다</summary>
    static BitmapSource Adjusted(BitmapSource image, ShotAdjustLayer[] stack)
    {
        if (stack.Length == 0) return image;
        // The cache is keyed by the stack array itself; a hit counts only when the same image
        // instance was adjusted last time.
        if (AdjustCache.TryGetValue(stack, out var hit) && ReferenceEquals(hit.Item1, image)) return hit.Item2;
        var made = ShotAdjust.Render(image, stack);
        // The entry is replaced, so each stack remembers only its latest image and result.
        AdjustCache.AddOrUpdate(stack, Tuple.Create(image, made));
        return made;
    }

    /// <summary>
    /// Weak keys let an entry disappear once its stack array is no longer referenced elsewhere.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ShotAdjustLayer[], Tuple<BitmapSource, BitmapSource>> AdjustCache = new();

    static Pen StrokePen(ShotStyle s, double width)
    {
        var pen = new Pen(Frozen(ToColor(s.Stroke)), width)
        {
            LineJoin = s.Edges == ShotEdges.Round ? PenLineJoin.Round : PenLineJoin.Miter,
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, DashCap = PenLineCap.Round,
            DashStyle = s.StrokeStyle switch { ShotStrokeStyle.Dashed => new DashStyle([3, 2], 0), ShotStrokeStyle.Dotted => new DashStyle([0.01, 2], 0), _ => DashStyles.Solid },
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>채우기 붓 · 빗금은 채우기 색의 선 무늬</summary>
    static Brush? FillBrush(ShotStyle s)
    {
        if (s.Fill.IsTransparent) return null;
        var color = ToColor(s.Fill);
        if (s.FillStyle == ShotFillStyle.Solid) return Frozen(color);
        var pen = new Pen(Frozen(color), 1.5);
        var lines = new GeometryGroup();
        lines.Children.Add(new LineGeometry(new Point(0, 8), new Point(8, 0)));
        // Hatch tiles are 8 units square with one diagonal; cross-hatch adds the other diagonal.
        if (s.FillStyle == ShotFillStyle.CrossHatch) lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(8, 8)));
        var brush = new DrawingBrush(new GeometryDrawing(null, pen, lines))
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 8, 8), ViewboxUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>손그림 · 윤곽을 16px 남짓마다 점으로 고르고 거칠기만큼 흔든다 · 요소 id 로 씨앗을 삼아 늘 같은 무늬</summary>
    static Geometry Rough(Geometry g, int roughness, string seed, double width)
    {
        if (roughness <= 0) return g;
        // The seed is built from the element id, so the same element shakes the same way on every
        // render and run.
        var random = new Random(seed.Aggregate(17, (h, c) => h * 31 + c));   // string.GetHashCode 는 실행마다 바뀐다
        // Jitter grows with roughness and with stroke width above 4. Example: roughness 2 at width
        // 3 gives 4, a shift of up to ±2 on each axis.
        var amount = roughness * Math.Max(2, width * 0.5);
        Point Shake(Point p) => new(p.X + (random.NextDouble() - 0.5) * amount, p.Y + (random.NextDouble() - 0.5) * amount);
        var result = new PathGeometry();
        // Flattening to 0.5-unit tolerance turns curves into straight pieces whose points can then
        // be shaken.
        foreach (var figure in g.GetFlattenedPathGeometry(0.5, ToleranceType.Absolute).Figures)
        {
            List<Point> all = [.. figure.Segments.SelectMany(IEnumerable<Point> (s) => s switch { PolyLineSegment line => line.Points, LineSegment one => [one.Point], _ => [] })];
            // Closed figures get their start point appended so the last side is also resampled.
            if (figure.IsClosed) all.Add(figure.StartPoint);
            List<Point> shaken = [];
            var from = figure.StartPoint;
            for (var i = 0; i < all.Count; i++)
            {
                var d = all[i] - from;
                // Points closer than 16 to the last kept point are skipped, except the final one,
                // so the outline always reaches its end.
                if (d.Length < 16 && i < all.Count - 1) continue;
                // Longer spans are split into pieces of about 16. Example: a span of 40 gives two
                // points, at 20 and at 40.
                var n = Math.Max(1, (int)(d.Length / 16));
                for (var k = 1; k <= n; k++) shaken.Add(Shake(from + d * k / n));
                from = all[i];
            }
            // The start point is shaken after the other points; the order of random draws is part
            // of what keeps a given seed's pattern the same.
            result.Figures.Add(new PathFigure(Shake(figure.StartPoint), [new PolyLineSegment(shaken, true)], figure.IsClosed));
        }
        result.Freeze();
        return result;
    }

    static Geometry Polyline(bool closed, params Point[] points)
        => new PathGeometry([new PathFigure(points[0], [new PolyLineSegment(points.Skip(1), true)], closed)]);

    /// <summary>말풍선 · 둥근 몸통과 왼쪽 아래로 내민 꼬리</summary>
    static Geometry Bubble(Rect r)
    {
        var body = new Rect(r.X, r.Y, r.Width, r.Height * 0.8);
        var radius = Math.Min(body.Width, body.Height) / 4;
        // The tail's top corners start 1 unit above the body's bottom so the triangle overlaps the
        // body and the union joins them.
        var tail = Polyline(true, new(r.X + r.Width * 0.2, body.Bottom - 1), new(r.X + r.Width * 0.15, r.Bottom), new(r.X + r.Width * 0.42, body.Bottom - 1));
        return new CombinedGeometry(GeometryCombineMode.Union, new RectangleGeometry(body, radius, radius), tail);
    }

    static BitmapSource Rescale96(BitmapSource frame)
    {
        // Each row is the pixel width times the bytes per pixel, with bits rounded up to whole
        // bytes.
        var stride = frame.PixelWidth * ((frame.Format.BitsPerPixel + 7) / 8);
        var pixels = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(pixels, stride, 0);
        return BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, 96, 96, frame.Format, frame.Palette, pixels, stride);
    }

    /// <summary>
    /// Frozen brushes can be shared and cached, as the frozen pens and bitmaps here are.
    /// </summary>
    internal static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Negative box sizes are clamped to 0, because a WPF Rect rejects negative width or height.
    /// </summary>
    internal static Rect ToRect(Box b) => new(b.X, b.Y, Math.Max(0, b.Width), Math.Max(0, b.Height));
    internal static Point ToPoint(Vec2 v) => new(v.X, v.Y);
}
