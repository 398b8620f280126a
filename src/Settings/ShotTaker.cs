/*
 * Takes a screenshot. TakeAsync sets Busy, hides the given window, optionally counts down and
 * grabs all screens into one bitmap with Grab. It keeps a clipped earlier area, a region picked
 * through ShotSnipper or the whole bitmap. It then stores that area in screen pixels, crops,
 * encodes PNG and picks a free name in the day folder. The file is written only when saving, and
 * the image is copied to the clipboard when asked or when not saving. Busy and the hidden window
 * are restored in finally, so every exit resets them, including cancels and exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>화면을 찍습니다 — 고른 영역(또는 지난 영역)을 오늘 폴더에 PNG 로 남기고 클립보드에도 넣습니다.</summary>
public static partial class ShotTaker
{
    /// <summary>찍는 중인지.</summary>
    public static bool Busy { get; private set; }

    /// <summary>찍습니다 — 그만두면 null. 저장 끄기면 파일을 쓰지 않고 Saved=false 로 돌려줍니다.
    /// 파일을 쓰지 못하면 IOException 이나 UnauthorizedAccessException 을 던집니다.</summary>
    /// <param name="region">영역을 고르게 할지 — 아니면 모든 화면을 찍습니다.</param>
    /// <param name="delay">찍기 전에 세는 초.</param>
    /// <param name="hide">찍는 동안 비켜 둘 창.</param>
    /// <param name="last">고르지 않고 다시 찍을 지난 영역(화면 화소).</param>
    public static async Task<ShotTaken?> TakeAsync(bool region, int delay, string folder, bool copy, Window? hide,
        (int X, int Y, int Width, int Height)? last, CommonSettings common, bool save, bool pointer)
    {
        // A call made while another is running returns null, the same as cancelling.
        if (Busy) return null;
        Busy = true;
        var hidden = hide is { IsVisible: true };
        try
        {
            if (hidden)
            {
                hide!.Hide();
                // Gives the hidden window a moment to leave the screen before the countdown and
                // the grab.
                await Task.Delay(250);
            }
            // Stopping the countdown ends with null; finally still shows the window again.
            if (delay > 0 && !await CountdownAsync(delay)) return null;
            var (screen, left, top) = Grab(pointer);
            var whole = new Int32Rect(0, 0, screen.PixelWidth, screen.PixelHeight);
            // A last area takes precedence over region. It is stored in screen pixels, so the grab
            // origin is subtracted: with left at -1920, a saved X of 100 becomes bitmap X 2020.
            // Clip then trims it to the bitmap and returns null if nothing is left.
            Int32Rect? picked = last is var (x, y, w, h) ? Clip(new Int32Rect(x - left, y - top, w, h), whole)
                : region ? await ShotSnipper.PickAsync(screen, left, top) : whole;
            // A cancelled pick or an area with no size ends here, before anything is remembered or
            // written.
            if (picked is not { HasArea: true } area) return null;
            // Remembering the area is best effort; a failure to store it does not stop the shot.
            try { common.SetShotLastRegion(area.X + left, area.Y + top, area.Width, area.Height); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            var image = new CroppedBitmap(screen, area);
            image.Freeze();
            var png = ShotPainter.EncodePng(image);
            var now = DateTime.Now;
            var day = Path.Combine(folder, DayFolder(now));
            // 아직 저장하지 않은 캡처가 쥔 이름도 피합니다.
            var path = LibraryFiles.FreePath(day, $"캡처 {now:yyyy-MM-dd HHmmss}.png", held: p => ShotWorkspace.Find(p) is not null);
            if (save)
            {
                Directory.CreateDirectory(day);
                File.WriteAllBytes(path, png);
            }
            // Without saving, the clipboard is the only copy, so copying is forced. The note
            // reports a busy clipboard, and says nothing about the clipboard when copy is off and
            // the file was saved.
            var copied = (copy || !save) && TryCopy(image);
            var note = (save ? $"찍었습니다 · {Path.GetFileName(path)}" : "찍었습니다 · 저장 끄기 · 파일로 남기지 않았습니다")
                + $" · {image.PixelWidth} × {image.PixelHeight}"
                + (copied ? " · 클립보드에 복사" : copy || !save ? " · 클립보드가 바빠 복사하지 못했습니다" : "");
            // path is filled even when nothing was written.
            return new ShotTaken(path, image, note, png) { Saved = save };
        }
        finally
        {
            if (hidden) hide!.Show();
            Busy = false;
        }
    }

    /// <summary>그림을 클립보드에 넣습니다 — 다른 프로그램이 쥐고 있어 바쁘면 몇 번 다시 해 보고 false.</summary>
    public static bool TryCopy(BitmapSource image) => TryCopy(new DataObject(DataFormats.Bitmap, image));

    /// <summary>여러 꼴을 담은 것을 클립보드에 넣습니다 — 바쁘면 몇 번 다시 해 보고 false.</summary>
    public static bool TryCopy(DataObject data)
    {
        // Up to five tries 50 ms apart, which can block the calling thread for about a quarter of
        // a second.
        for (var tries = 0; tries < 5; tries++)
        {
            try
            {
                // Passing true keeps the data on the clipboard after this program exits.
                Clipboard.SetDataObject(data, true);
                return true;
            }
            catch (COMException) { Thread.Sleep(50); }
        }
        return false;
    }

    static Int32Rect? Clip(Int32Rect area, Int32Rect whole)
    {
        // Trims to the bitmap: (-10, 5, 100, 50) on a 1920-wide bitmap gives x 0 and right 90, so
        // the result is (0, 5, 90, 50).
        int x = Math.Max(area.X, 0), y = Math.Max(area.Y, 0);
        int right = Math.Min(area.X + area.Width, whole.Width), bottom = Math.Min(area.Y + area.Height, whole.Height);
        return right > x && bottom > y ? new Int32Rect(x, y, right - x, bottom - y) : null;
    }

    /// <summary>캡처 단추의 지연 — 남은 초를 세는 작은 창을 띄웁니다. 창을 누르면 그만두고 false.</summary>
    static async Task<bool> CountdownAsync(int seconds)
    {
        var text = new TextBlock
        {
            FontSize = 44, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // ShowActivated is false, so the countdown does not take focus from the user's window.
        var window = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
            ShowActivated = false, Width = 110, Height = 110, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)), Content = text,
            ToolTip = "누르면 그만둡니다",
        };
        var stopped = false;
        window.MouseLeftButtonDown += (_, _) => stopped = true;
        window.Show();
        for (var left = seconds; left > 0 && !stopped; left--)
        {
            text.Text = left.ToString();
            // Each second is ten 100 ms waits, so a click stops the count within about a tenth of
            // a second.
            for (var tick = 0; tick < 10 && !stopped; tick++) await Task.Delay(100);
        }
        window.Close();
        // A short wait after closing, so the countdown window is gone before the screen is
        // grabbed.
        await Task.Delay(150);
        return !stopped;
    }

    /// <summary>모든 화면을 한 장으로 찍습니다 — 화면 화소와 그 왼쪽 위 자리.</summary>
    static (BitmapSource Image, int Left, int Top) Grab(bool pointer)
    {
        // The copy starts at (left, top), and the returned origin is what callers subtract to turn
        // screen positions into bitmap positions.
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            BitBlt(memory, 0, 0, width, height, screen, left, top, 0x00CC0020 | 0x40000000);
            if (pointer) DrawPointer(memory, left, top);
            // Deselects the bitmap from the memory DC before WPF reads it.
            SelectObject(memory, old);
            var raw = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Converted to Bgr24 and frozen, so the result is read-only and usable from other
            // threads.
            var image = new FormatConvertedBitmap(raw, PixelFormats.Bgr24, null, 0);
            image.Freeze();
            return (image, left, top);
        }
        finally
        {
            // The GDI objects are released on every path, including a failed copy.
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    static void DrawPointer(IntPtr dc, int left, int top)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0 || !GetIconInfo(info.Cursor, out var icon)) return;
        // Shifted by the hotspot so the cursor's active point lands where the pointer is, in
        // bitmap coordinates.
        DrawIconEx(dc, info.X - left - icon.HotX, info.Y - top - icon.HotY, info.Cursor, 0, 0, 0, IntPtr.Zero, 3);
        // GetIconInfo creates mask and colour bitmaps that the caller must delete.
        DeleteObject(icon.Mask);
        DeleteObject(icon.Color);
    }

    /// <summary>
    /// Size must hold the struct's size before GetCursorInfo is called, as DrawPointer sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CursorInfo { public int Size, Flags; public IntPtr Cursor; public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo { public bool IsIcon; public int HotX, HotY; public IntPtr Mask, Color; }

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")] static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int w, int h, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dest, int x, int y, int w, int h, IntPtr src, int sx, int sy, int op);
    [DllImport("gdi32.dll")] internal static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
}
