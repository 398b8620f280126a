/*
 * Supplies the plane geometry used for drawing, selection and numbering: point and box value
 * types, shape bounds with rotation, paint bounds padded for strokes, arrowheads and roughness,
 * hit testing, and step numbers. Bounds feeds both PaintBounds and Hit. Hit chooses between
 * distance to a polyline and a box test, depending on whether the element carries points.
 */
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>좌표 평면의 점.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    [JsonIgnore] public double Length => Math.Sqrt(X * X + Y * Y);
}

/// <summary>축에 맞춘 사각형.</summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
    [JsonIgnore] public double Right => X + Width;
    [JsonIgnore] public double Bottom => Y + Height;
    [JsonIgnore] public Vec2 TopLeft => new(X, Y);
    [JsonIgnore] public Vec2 Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>두 사각형을 감싸는 사각형.</summary>
    public Box Union(Box other)
    {
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        // The union takes the smaller origin and the farther right and bottom edges.
        return new(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    /// <summary>
    /// A negative amount shrinks the box on every side.
    /// </summary>
    public Box Inflate(double by) => new(X - by, Y - by, Width + by * 2, Height + by * 2);
    /// <summary>
    /// Edges count as inside.
    /// </summary>
    public bool Contains(Vec2 p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>점들을 감싸는 사각형.</summary>
    public static Box Around(IEnumerable<Vec2> points)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
        }
        // With no points, the minimum stays above the maximum and the result is the default zero
        // box.
        return x0 > x1 ? default : new(x0, y0, x1 - x0, y1 - y0);
    }
}

/// <summary>요소의 테두리 · 칠한 자리 · 맞힘 · 번호 딱지 번호.</summary>
public static class ShotGeometry
{
    /// <summary>요소의 모양 자리(돌림 포함, 선 굵기 제외).</summary>
    public static Box Bounds(ShotElement e)
    {
        // Point-based elements take their bounds from their points alone, ignoring X, Y and
        // Rotation.
        if (!e.Points.IsDefaultOrEmpty) return Box.Around(e.Points);
        var box = new Box(e.X, e.Y, e.Width, e.Height);
        // Any multiple of 360, including −360, counts as unrotated.
        if (e.Rotation % 360 == 0) return box;
        var c = box.Center;
        var (sin, cos) = Math.SinCos(e.Rotation * Math.PI / 180);
        // The four corners are rotated about the centre and re-boxed. For example, a 100 × 50 box
        // turned 90° gives a 50 × 100 box with the same centre.
        return Box.Around(new[] { box.TopLeft, new Vec2(box.Right, box.Y), new Vec2(box.Right, box.Bottom), new Vec2(box.X, box.Bottom) }
            .Select(p => new Vec2(c.X + (p.X - c.X) * cos - (p.Y - c.Y) * sin, c.Y + (p.X - c.X) * sin + (p.Y - c.Y) * cos)));
    }

    /// <summary>칠해지는 자리 — 선 굵기와 화살촉까지 넉넉히.</summary>
    public static Box PaintBounds(ShotElement e)
    {
        var s = e.Style;
        // Images, redactions, mosaics and text have no stroke overhang. Steps reach by their ring
        // width. Other shapes reach by nothing when stroked inside on a box, by the full width
        // when stroked outside, and by half otherwise.
        var reach = e.Kind switch
        {
            ShotKind.Image or ShotKind.Redact or ShotKind.Mosaic or ShotKind.Text => 0,
            ShotKind.Step => s.StepRingWidth,
            _ => s.StrokeAlign == ShotStrokeAlign.Inside && e.Points.IsDefaultOrEmpty ? 0
                : s.StrokeWidth * (s.StrokeAlign == ShotStrokeAlign.Outside ? 1 : 0.5),
        };
        // Arrowheads can reach out to three stroke widths.
        if (s.StartHead != ShotArrowhead.None || s.EndHead != ShotArrowhead.None || e.Kind == ShotKind.Arrow)
            reach = Math.Max(reach, s.StrokeWidth * 3);
        // Roughness adds two units of margin per unit.
        return Bounds(e).Inflate(reach + s.Roughness * 2);
    }

    /// <summary>점 at 이 요소에 걸리나. 그림·글자·칠한 도형·고른 요소는 안쪽 전체가, 그 밖에는 선 가까이만 걸린다.</summary>
    public static bool Hit(ShotElement e, Vec2 at, double slack, bool selected)
    {
        // The hit tolerance grows by half the stroke width, since the stroke sits centred on the
        // path.
        var reach = slack + e.Style.StrokeWidth / 2;
        if (!e.Points.IsDefaultOrEmpty)
        {
            // A single point hits within reach of that point.
            if (e.Points.Length == 1) return (e.Points[0] - at).Length <= reach;
            var points = ShotPick.Drawn(e);
            for (var i = 1; i < points.Count; i++)
                if (Distance(at, points[i - 1], points[i]) <= reach) return true;
            // A selected stroke also hits anywhere inside its slightly enlarged bounds.
            return selected && Bounds(e).Inflate(slack).Contains(at);
        }
        var box = Bounds(e);
        // Points outside the enlarged box are rejected first.
        if (!box.Inflate(reach).Contains(at)) return false;
        var solid = selected || e.Style.Filled || e.Kind is ShotKind.Image or ShotKind.Text or ShotKind.Speech or ShotKind.SpeechBubble
            or ShotKind.Step or ShotKind.Redact or ShotKind.Mosaic or ShotKind.Web;
        // Outline-only shapes hit only in the band between the box grown and shrunk by reach, not
        // in their hollow middle.
        return solid || !box.Inflate(-reach).Contains(at);
    }

    /// <summary>번호 딱지의 번호 — 그리는 차례대로 1부터.</summary>
    public static Dictionary<string, int> StepNumbers(ShotScene scene)
    {
        var numbers = new Dictionary<string, int>();
        foreach (var e in scene.Elements)
            if (e.Kind == ShotKind.Step) numbers[e.Id] = numbers.Count + 1;
        return numbers;
    }

    static double Distance(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        var len = ab.X * ab.X + ab.Y * ab.Y;
        // t projects p onto the segment and is clamped to its ends. A zero-length segment measures
        // to its first point.
        var t = len == 0 ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len, 0, 1);
        return (p - new Vec2(a.X + ab.X * t, a.Y + ab.Y * t)).Length;
    }
}
