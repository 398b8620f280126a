/*
 * Places a captured bitmap on a board scene and renders boards or edited captures to image files
 * and previews. AddImage encodes the bitmap as PNG unless bytes are passed in, centres it on the
 * board's view, then on its visible content, then on its frame, and applies the edit through
 * board.Do. RenderBoard is shared by Export and Preview. It crops to the visible content plus a
 * margin and scales down until the result fits a pixel budget.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

public static partial class ShotBoards
{
    /// <summary>
    /// This margin is added on every side of the content box before rendering.
    /// </summary>
    const double ExportMargin = 32;
    const double PreviewMostPixels = 2_000_000;

    /// <summary>캡처한 그림을 보드 보기의 가운데에 놓고 고릅니다. 놓은 요소 id, 못 놓으면 null 과 그 까닭.</summary>
    public static string? AddImage(ShotSession board, BitmapSource image, out string? problem, byte[]? png = null)
    {
        problem = null;
        png ??= ShotPainter.EncodePng(image);
        var file = ShotImageFile.Create(png, "image/png", image.PixelWidth, image.PixelHeight);
        var center = ViewOf(board)?.Center ?? (Content(board.Scene) ?? board.Scene.Frame).Center;
        // The box is rounded so the image lands on whole coordinates. Example: with the centre at
        // (500,300) and a 201×100 image, X = Round(399.5) = 400 and Y = 250.
        var box = new Box(Math.Round(center.X - image.PixelWidth / 2.0), Math.Round(center.Y - image.PixelHeight / 2.0), image.PixelWidth, image.PixelHeight);
        string? placed = null;
        try
        {
            board.Do(scene =>
            {
                var (next, id) = ShotEdits.AddImage(scene, file, box);
                placed = id;
                return next;
            });
        }
        catch (ArgumentException ex)
        {
            // A rejected edit comes back as a message instead of an exception. In that case
            // nothing is placed and the selection is left unchanged.
            problem = ex.Message;
            return null;
        }
        board.Select([placed!]);
        return placed;
    }

    /// <summary>보드 전체(도형 + 여백, 아주 넓으면 6400만 픽셀 안으로) 또는 작도한 그림을 PNG·JPG 로 씁니다. 쓴 크기를 돌려줍니다.</summary>
    public static (int Width, int Height) Export(ShotScene scene, BitmapSource? baseImage, string target)
    {
        // Board scenes are cropped to their content under ShotPainter.MaxPixels. Other scenes are
        // painted over baseImage at their own size.
        var picture = scene.IsBoard ? RenderBoard(scene, ShotPainter.MaxPixels) : ShotPainter.Render(scene, baseImage);
        // Only ".jpg" and ".jpeg", in any letter case, produce JPEG. Every other extension is
        // written as PNG.
        var jpg = Path.GetExtension(target).ToLowerInvariant() is ".jpg" or ".jpeg";
        BitmapEncoder encoder = jpg ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(jpg ? OnWhite(picture) : picture));
        // encoder.Save is handed over as the writer callback, so the encoded bytes go through the
        // atomic replace of target.
        ShotFile.WriteAtomic(target, encoder.Save, replace: true);
        return (picture.PixelWidth, picture.PixelHeight);
    }

    /// <summary>보드를 작게 그린 미리 보기.</summary>
    public static BitmapSource Preview(ShotScene scene) => RenderBoard(scene, PreviewMostPixels);

    static BitmapSource RenderBoard(ShotScene scene, double mostPixels)
    {
        var area = (Content(scene) ?? scene.Frame).Inflate(ExportMargin);
        // Example: a 10000×8000 area has 80,000,000 pixels, so with a 2,000,000 budget the scale
        // is √0.025 ≈ 0.158. Min(1, …) never enlarges the picture, and Max(1, …) avoids dividing
        // by zero for an empty area.
        var scale = Math.Min(1, Math.Sqrt(mostPixels / Math.Max(1, area.Width * area.Height)));
        var picture = ShotPainter.Render(scene with { Crop = area }, null, scale);
        // Freezing makes the bitmap immutable, so it can be used from other threads.
        if (picture.CanFreeze) picture.Freeze();
        return picture;
    }

    /// <summary>보이는 요소를 모두 감싼 자리. 없으면 null.</summary>
    static Box? Content(ShotScene scene)
    {
        var shown = scene.Elements.Where(e => !e.Hidden).Select(ShotGeometry.PaintBounds).ToList();
        // The union of each visible element's paint bounds gives one box that covers everything
        // drawn.
        return shown.Count == 0 ? null : shown.Aggregate((a, b) => a.Union(b));
    }

    /// <summary>투명한 곳을 흰 바탕으로 — JPG 에는 알파가 없습니다.</summary>
    static BitmapSource OnWhite(BitmapSource picture)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var rect = new Rect(0, 0, picture.PixelWidth, picture.PixelHeight);
            dc.DrawRectangle(Brushes.White, null, rect);
            dc.DrawImage(picture, rect);
        }
        // At 96 DPI, one device-independent unit is one pixel, so the white rectangle and the
        // image fill the bitmap exactly.
        var flat = new RenderTargetBitmap(picture.PixelWidth, picture.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        flat.Render(visual);
        flat.Freeze();
        return flat;
    }
}
