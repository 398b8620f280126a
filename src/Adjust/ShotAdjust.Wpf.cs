/*
 * Unpacks a WPF bitmap into BGRA32 bytes, runs the adjustment stack over them with Apply, and
 * wraps the bytes back into a new bitmap that keeps the source's DPI. If every layer is hidden,
 * the source comes back unchanged. An empty stack counts as all hidden, because All is true on no
 * items.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

public static partial class ShotAdjust
{
    /// <summary>그림을 조정 스택에 통과시킨 새 그림 — 보이는 조정이 없으면 그대로.</summary>
    public static BitmapSource Render(BitmapSource source, IReadOnlyList<ShotAdjustLayer> stack)
    {
        if (stack.All(l => l.Hidden)) return source;
        var (pixels, width, height) = Pixels(source);
        Apply(pixels, stack);
        // The stride is width × 4 because each Bgra32 pixel takes four bytes, in the same row
        // layout that Pixels produced.
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing makes the bitmap immutable, so WPF lets other threads read it.
        result.Freeze();
        return result;
    }

    /// <summary>BGRA32 화소로 풀어 낸다.</summary>
    public static (byte[] Pixels, int Width, int Height) Pixels(BitmapSource source)
    {
        // The format is converted only when needed, so Apply can rely on B, G, R, A byte order.
        var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return (pixels, bgra.PixelWidth, bgra.PixelHeight);
    }
}
