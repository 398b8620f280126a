/*
 * Converts colours between HSV and 8-bit RGB in both directions. FromHsv clamps each channel to
 * 0..1 before scaling it to a byte in ToByte, and ToHsv returns hue 0..360 with saturation and
 * value 0..1.
 */
namespace EVRARO.Shot;

/// <summary>색 셈 · HSV 와 RGB, 16진 글자</summary>
public static partial class Palette
{
    /// <summary>h 0..360, s·v 0..1 의 색을 RGB 로</summary>
    public static (byte R, byte G, byte B) FromHsv(double h, double s, double v)
    {
        // Wraps any hue, even a negative one, into 0..360 and then into a sector 0..6; for
        // example, -90 becomes 270, which is sector 4.5.
        h = ((h % 360) + 360) % 360 / 60;
        var i = (int)Math.Floor(h);
        var f = h - i;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        var (r, g, b) = i switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
        return (ToByte(r), ToByte(g), ToByte(b));
    }

    /// <summary>RGB 를 h 0..360, s·v 0..1 로</summary>
    public static (double H, double S, double V) ToHsv(byte r, byte g, byte b)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        var max = Math.Max(rf, Math.Max(gf, bf));
        var d = max - Math.Min(rf, Math.Min(gf, bf));
        var h = d == 0 ? 0 : max == rf ? 60 * (((gf - bf) / d + 6) % 6) : max == gf ? 60 * ((bf - rf) / d + 2) : 60 * ((rf - gf) / d + 4);
        return (h, max == 0 ? 0 : d / max, max);
    }

    static byte ToByte(double x) => (byte)Math.Round(Math.Clamp(x, 0, 1) * 255);
}
