/*
 * Does the pixel math for adjustment layers on flat BGRA byte arrays and leaves every alpha byte
 * untouched. Apply walks a layer stack from the bottom. For each visible layer it snapshots the
 * pixels only when a partial Amount or a mask needs them, runs one adjustment, and then blends the
 * result back toward the snapshot. Per-channel adjustments become 256-entry lookup tables through
 * Tables, Table and Compose. Hue/saturation, colour balance and desaturate instead go through
 * PerPixel using the HSL helpers. Histogram and AutoRange supply the data for automatic levels,
 * and CanAddHandle guards edits to curves.
 */
namespace EVRARO.Shot;

/// <summary>조정 레이어의 화소 계산 — BGRA 바이트 배열 위에서 하고, 알파는 건드리지 않는다.</summary>
public static partial class ShotAdjust
{
    /// <summary>
    /// The index order matches the channel arrays in ShotAdjustment: 0 is the composite channel,
    /// and 1 to 3 are red, green and blue.
    /// </summary>
    public static readonly string[] ChannelNames = ["RGB", "Red", "Green", "Blue"];

    /// <summary>곡선의 양 끝점인지(가로로는 옮기지 않는다).</summary>
    public static bool IsEdge(int x) => x is 0 or 255;

    /// <summary>256칸 히스토그램의 양 끝에서 clip 비율까지를 버린 어둠·밝음 입력값. 비었거나 너무 좁으면 0~255.</summary>
    public static (int Black, int White) AutoRange(int[] bins, double clip)
    {
        // The cut is the pixel count to discard at each end. For example, 1000 counted pixels with
        // clip 0.01 give cut 10, so black moves up while the running sum of the low bins stays at
        // 10 or less.
        var cut = bins.Sum(b => (long)b) * clip;
        long seen = 0;
        var black = 0;
        while (black < 255 && seen + bins[black] <= cut) seen += bins[black++];
        seen = 0;
        var white = 255;
        while (white > 0 && seen + bins[white] <= cut) seen += bins[white--];
        // Crossed or near-touching bounds fall back to the full range. An empty histogram gives
        // cut 0, black runs to 255 and white to 0, so the result is (0, 255).
        return white - black < 2 ? (0, 255) : (black, white);
    }

    /// <summary>이 입력 자리(x)에 새 곡선 핸들을 둘 만한지 — 양 끝 안쪽이고 다른 핸들과 slop 이상 떨어져야 한다.</summary>
    public static bool CanAddHandle((int X, int Y)[] points, int min, int max, double x, int channel, int slop)
    {
        var at = (int)Math.Round(x);
        // The handle must lie strictly inside (min, max), and at least slop away from every
        // existing handle's X. A channel outside 0–3 is rejected outright.
        return channel is >= 0 and <= 3 && at > min && at < max && points.All(p => Math.Abs(p.X - at) >= slop);
    }

    /// <summary>채널별 256칸 히스토그램 — 0 = 밝기, 1~3 = R·G·B. 완전히 투명한 화소는 세지 않는다.</summary>
    public static int[][] Histogram(byte[] bgra)
    {
        int[][] bins = [new int[256], new int[256], new int[256], new int[256]];
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            // Pixels with zero alpha are skipped, so fully transparent areas do not skew automatic
            // levels.
            if (bgra[i + 3] == 0) continue;
            var (b, g, r) = (bgra[i], bgra[i + 1], bgra[i + 2]);
            // Rec. 601 luma weights sum to 1, so the rounded index stays within 0–255.
            bins[0][(int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b)]++;
            bins[1][r]++;
            bins[2][g]++;
            bins[3][b]++;
        }
        return bins;
    }

    /// <summary>조정 스택을 아래부터 차례로 적용한다. 숨긴 것은 건너뛰고, Amount·Mask 만큼 앞 그림과 섞는다.</summary>
    public static void Apply(byte[] bgra, IReadOnlyList<ShotAdjustLayer> stack)
    {
        foreach (var layer in stack)
        {
            if (layer.Hidden) continue;
            var a = layer.Value.Safe();
            // The snapshot is taken only when blending is needed. At Amount 100 with no mask, the
            // adjusted pixels stand as they are.
            var before = a.Amount < 100 || layer.Mask != null ? (byte[])bgra.Clone() : null;
            Apply(bgra, a);
            // Amount is a percentage, so 50 becomes a weight of 0.5.
            if (before != null) Blend(before, bgra, a.Amount / 100.0, layer.Mask);
        }
    }

    /// <summary>조정 하나를 그대로(100%) 적용한다.</summary>
    public static void Apply(byte[] bgra, ShotAdjustment a)
    {
        switch (a.Kind)
        {
            case ShotAdjustKind.HueSaturation:
                PerPixel(bgra, (r, g, b) => HueSaturation(r, g, b, a));
                break;
            case ShotAdjustKind.ColorBalance:
                PerPixel(bgra, (r, g, b) => ColorBalance(r, g, b, a));
                break;
            case ShotAdjustKind.Desaturate:
                // Gray is the HSL lightness (max + min) / 2, using integer division on the bytes.
                // For example, (200, 100, 50) becomes (125, 125, 125).
                PerPixel(bgra, (r, g, b) => { var l = (Math.Max(r, Math.Max(g, b)) + Math.Min(r, Math.Min(g, b))) / 2; return (l, l, l); });
                break;
            default:
                // Every kind not handled above, including kinds with no case in Tables, is done by
                // table lookup. Bytes are read in B, G, R order and index i + 3 (alpha) is
                // skipped.
                var (red, green, blue) = Tables(a);
                for (var i = 0; i + 3 < bgra.Length; i += 4)
                {
                    bgra[i] = blue[bgra[i]];
                    bgra[i + 1] = green[bgra[i + 1]];
                    bgra[i + 2] = red[bgra[i + 2]];
                }
                break;
        }
    }

    /// <summary>채널마다 따로 정해지는 조정의 R·G·B 표.</summary>
    private static (byte[] R, byte[] G, byte[] B) Tables(ShotAdjustment a)
    {
        // c is 1, 2 or 3 for red, green or blue. Levels and Curves apply that channel's own
        // setting first and the composite channel 0 second. Kinds not listed map each value to
        // itself.
        Func<int, byte[]> channel = a.Kind switch
        {
            ShotAdjustKind.BrightnessContrast => _ => Table(v => BrightnessContrast(v, a)),
            ShotAdjustKind.Levels => c => Table(v => Level(a.Levels[0], Level(a.Levels[c], v))),
            ShotAdjustKind.Curves => c => Compose(Curve(a.Curves[c]), Curve(a.Curves[0])),
            ShotAdjustKind.Exposure => _ => Table(v => Exposure(v, a)),
            ShotAdjustKind.Invert => _ => Table(v => 255 - v),
            _ => _ => Table(v => v),
        };
        // The composite channel 0 is never built on its own here; it only feeds into each colour
        // table.
        return (channel(1), channel(2), channel(3));
    }

    private static byte[] Table(Func<double, double> map)
    {
        var table = new byte[256];
        // The mapping is evaluated at each integer input 0–255 and clamped to a byte, so
        // out-of-range results saturate rather than wrap.
        for (var v = 0; v < 256; v++) table[v] = ToByte(map(v));
        return table;
    }

    /// <summary>
    /// The result at v is then[first[v]], so the first table is applied first.
    /// </summary>
    private static byte[] Compose(byte[] first, byte[] then) => [.. first.Select(v => then[v])];

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

    /// <summary>Legacy 는 밝기를 더하고 대비를 곧게 늘인다. 아니면 밝기는 감마로 검정·흰색을 두고 민다.</summary>
    private static double BrightnessContrast(double v, ShotAdjustment a)
    {
        if (a.Legacy)
        {
            // Positive contrast gives the factor 100 / (100 − c), capped at 99.9 to keep the
            // divisor above zero (factor ≤ 1000). Negative contrast scales by (100 + c) / 100. For
            // example, contrast 50 gives factor 2, so v = 100 with brightness 0 maps to (100 −
            // 127.5) × 2 + 127.5 = 72.5.
            var factor = a.Contrast >= 0 ? 100 / (100 - Math.Min(a.Contrast, 99.9)) : (100 + a.Contrast) / 100;
            return (v + a.Brightness - 127.5) * factor + 127.5;
        }
        // Brightness acts as a gamma exponent of 2^(−B/100), which keeps 0 and 255 fixed. B = 100
        // gives exponent 0.5, so 64 maps to about 127.7. Contrast then stretches around 127.5 by
        // (1 + C/100).
        var bright = 255 * Math.Pow(v / 255, Math.Pow(2, -a.Brightness / 100));
        return 127.5 + (bright - 127.5) * (1 + a.Contrast / 100);
    }

    /// <summary>입력 끝값으로 펴고, 감마를 주고, 출력 범위로 좁힌다.</summary>
    private static double Level(ShotLevels l, double v)
    {
        // The span is at least 1 so that InWhite ≤ InBlack cannot divide by zero, and gamma is
        // floored at 0.01. For example, in 50–200, gamma 1 and out 0–255 map v = 125 to 127.5.
        var span = Math.Max(1, l.InWhite - l.InBlack);
        var x = Math.Clamp((v - l.InBlack) / span, 0, 1);
        return l.OutBlack + Math.Pow(x, 1 / Math.Max(0.01, l.Gamma)) * (l.OutWhite - l.OutBlack);
    }

    /// <summary>선형 빛으로 바꿔 노출(2의 거듭제곱)과 오프셋을 주고, 감마를 준 뒤 sRGB 로 돌린다.</summary>
    private static double Exposure(double v, ShotAdjustment a)
    {
        var s = v / 255;
        // This is the standard sRGB decoding to linear light.
        var linear = s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        // The gain is 2^Exposure and the offset is added in linear light. Negative results are
        // clipped to 0 before the 1/gamma power.
        var lit = Math.Pow(Math.Max(0, linear * Math.Pow(2, a.Exposure) + a.ExposureOffset), 1 / Math.Max(0.01, a.GammaCorrection));
        // Capping at 1 keeps the re-encoded value at or below 255. For example, v = 128 with
        // Exposure 1 doubles linear 0.216 to 0.432 and encodes to about 176.
        lit = Math.Min(1, lit);
        return 255 * (lit <= 0.0031308 ? lit * 12.92 : 1.055 * Math.Pow(lit, 1 / 2.4) - 0.055);
    }

    /// <summary>핸들을 지나는 단조 3차 곡선(Fritsch–Carlson)의 256칸 표.</summary>
    public static byte[] Curve((int X, int Y)[] handles)
    {
        // Handles are sorted by X and repeated X values collapse, so a curve can shrink to a
        // single point even after Safe has required two.
        var p = handles.OrderBy(h => h.X).DistinctBy(h => h.X).ToArray();
        var n = p.Length;
        // A single handle gives a flat curve at its Y value.
        if (n == 1) return Table(_ => p[0].Y);
        var d = new double[n - 1];
        // d holds the secant slope of each segment between neighbouring handles.
        for (var i = 0; i < n - 1; i++) d[i] = (p[i + 1].Y - p[i].Y) / (double)(p[i + 1].X - p[i].X);
        var m = new double[n];
        m[0] = d[0];
        m[n - 1] = d[n - 2];
        // An interior tangent is 0 where the curve peaks, dips or flattens (neighbouring slopes
        // with opposite signs or a zero), and otherwise the average of the two slopes.
        for (var i = 1; i < n - 1; i++) m[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2;
        for (var i = 0; i < n - 1; i++)
        {
            // A flat segment forces both of its end tangents to 0, which keeps the segment flat.
            if (d[i] == 0) { m[i] = m[i + 1] = 0; continue; }
            var (s, t) = (m[i] / d[i], m[i + 1] / d[i]);
            var r = s * s + t * t;
            // When the tangent ratios leave the circle of radius 3, they are scaled back onto it
            // so the segment cannot overshoot its handles. Because m[i + 1] is changed here, the
            // next segment sees the adjusted value.
            if (r > 9) { var k = 3 / Math.Sqrt(r); m[i] = k * s * d[i]; m[i + 1] = k * t * d[i]; }
        }
        return Table(x =>
        {
            // Inputs beyond the first or last handle hold that handle's Y.
            if (x <= p[0].X) return p[0].Y;
            if (x >= p[n - 1].X) return p[n - 1].Y;
            var i = 0;
            while (x >= p[i + 1].X) i++;
            double h = p[i + 1].X - p[i].X, u = (x - p[i].X) / h, u2 = u * u, u3 = u2 * u;
            // This is cubic Hermite interpolation, with tangents scaled by the segment width h.
            // For the default handles (0, 0) and (255, 255), both tangents are 1 and the table is
            // the identity.
            return (2 * u3 - 3 * u2 + 1) * p[i].Y + (u3 - 2 * u2 + u) * h * m[i] + (-2 * u3 + 3 * u2) * p[i + 1].Y + (u3 - u2) * h * m[i + 1];
        });
    }

    private static (double R, double G, double B) HueSaturation(double r, double g, double b, ShotAdjustment a)
    {
        var (h, s, l) = ToHsl(r, g, b);
        (r, g, b) = FromHsl(h + a.Hue, Math.Clamp(s * (1 + a.Saturation / 100), 0, 1), l);
        // Positive lightness moves toward white and negative toward black. For example, L = 50
        // turns 100 into 100 + 155 × 0.5 = 177.5.
        double Light(double v) => a.Lightness >= 0 ? v + (255 - v) * a.Lightness / 100 : v * (1 + a.Lightness / 100);
        return (Light(r), Light(g), Light(b));
    }

    /// <summary>채널마다 그림자·중간·밝은 영역의 몫만큼 세 축을 더한다. Preserve Luminosity 면 원래 밝기로 되돌린다.</summary>
    private static (double R, double G, double B) ColorBalance(double r, double g, double b, ShotAdjustment a)
    {
        double Shift(double v, Func<ShotBalance, int> axis)
        {
            // These constants shape overlapping tonal ramps. Each weight peaks at scale 0.7, and
            // slope sets how fast a ramp rises.
            const double slope = 0.25, edge = 0.333, scale = 0.7;
            var x = v / 255;
            // Shadow weight is 0.7 at x = 0, 0.35 at x = 0.333, and 0 from about 0.458 up.
            // Highlights mirror this at the bright end, and mid-tones are the product of a rising
            // and a falling ramp.
            var shadows = Math.Clamp((x - edge) / -slope + 0.5, 0, 1) * scale;
            var mids = Math.Clamp((x - edge) / slope + 0.5, 0, 1) * Math.Clamp((x + edge - 1) / -slope + 0.5, 0, 1) * scale;
            var highs = Math.Clamp((x + edge - 1) / slope + 0.5, 0, 1) * scale;
            // The weighted axis values are percentages of full scale. Shadow CyanRed 100 on v = 0
            // gives x = 0.7, or 178.5.
            return 255 * Math.Clamp(x + (axis(a.Balance[0]) * shadows + axis(a.Balance[1]) * mids + axis(a.Balance[2]) * highs) / 100, 0, 1);
        }
        // Each colour channel reads only its own axis: red uses CyanRed, green MagentaGreen and
        // blue YellowBlue.
        var (nr, ng, nb) = (Shift(r, t => t.CyanRed), Shift(g, t => t.MagentaGreen), Shift(b, t => t.YellowBlue));
        if (!a.PreserveLuminosity) return (nr, ng, nb);
        var (h, s, _) = ToHsl(nr, ng, nb);
        // The shifted hue and saturation are kept, but the lightness is put back to the original
        // pixel's HSL lightness.
        return FromHsl(h, s, ToHsl(r, g, b).L);
    }

    /// <summary>0~255 RGB 를 색상(도)·채도·밝기(0~1)로.</summary>
    public static (double H, double S, double L) ToHsl(double r, double g, double b)
    {
        (r, g, b) = (r / 255, g / 255, b / 255);
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        var l = (max + min) / 2;
        var c = max - min;
        // Gray has no hue, so hue and saturation are both 0.
        if (c == 0) return (0, 0, l);
        var s = c / (1 - Math.Abs(2 * l - 1));
        // The hue sector depends on which channel is largest. The red case can come out negative
        // from %, which the + 360 below corrects.
        var h = max == r ? (g - b) / c % 6 : max == g ? (b - r) / c + 2 : (r - g) / c + 4;
        // The hue is returned in the range [0, 360).
        return ((h * 60 + 360) % 360, s, l);
    }

    /// <summary>색상(도)·채도·밝기(0~1)를 0~255 RGB 로.</summary>
    public static (double R, double G, double B) FromHsl(double h, double s, double l)
    {
        // Any hue, including negative values, is wrapped to 0–360 and then split into six 60°
        // sectors.
        h = (h % 360 + 360) % 360 / 60;
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(h % 2 - 1));
        var m = l - c / 2;
        // The sector decides which channel gets the chroma c and which gets the ramp x; m then
        // lifts all three to the target lightness.
        var (r, g, b) = (int)h switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
        return (255 * (r + m), 255 * (g + m), 255 * (b + m));
    }

    private static void PerPixel(byte[] bgra, Func<double, double, double, (double R, double G, double B)> map)
    {
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            // Bytes are stored B, G, R, so red is read from offset 2 and blue from offset 0.
            var (r, g, b) = map(bgra[i + 2], bgra[i + 1], bgra[i]);
            (bgra[i + 2], bgra[i + 1], bgra[i]) = (ToByte(r), ToByte(g), ToByte(b));
        }
    }

    /// <summary>조정한 화소를 amount(0~1)와 화소별 mask(0~255) 만큼만 남기고 앞 그림과 섞는다.</summary>
    private static void Blend(byte[] before, byte[] after, double amount, byte[]? mask)
    {
        for (var i = 0; i + 3 < after.Length; i += 4)
        {
            // The weight is amount × mask / 255, with the mask holding one byte per pixel (i / 4).
            // For example, amount 0.5 and mask 128 give w ≈ 0.25, so before 100 and after 200
            // blend to 125.
            var w = amount * (mask is null ? 255 : mask[i / 4]) / 255;
            // Only the three colour bytes are blended, and alpha keeps the adjusted array's value.
            for (var c = 0; c < 3; c++) after[i + c] = ToByte(before[i + c] + (after[i + c] - before[i + c]) * w);
        }
    }
}
