/*
 * Runs one full-screen region picker over a frozen screenshot and completes a task with the chosen
 * area in bitmap pixels, or null if it is cancelled. The window and its canvas parts are built
 * once, by Prewarm or by the first PickAsync, and kept in static fields for reuse. PickAsync
 * resets that state, shows the shot and returns the pending task. The mouse handlers track a drag
 * through Drag, and Finish hides the window and completes the task once. While a task is pending,
 * CaptureOverlayOpen reports true.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace AX.Shot;

/// <summary>모든 화면을 덮는 영역 고르기 창 — 멈춰 둔 화면 위에서 끌어 영역을 고릅니다. Esc·오른쪽 단추는 그만두기.</summary>
public static class ShotSnipper
{
    static Window? _window;
    static Canvas _canvas = null!;
    static Image _shot = null!;
    static Path _veil = null!;
    static Rectangle _frame = null!;
    static TextBlock _size = null!;
    static TaskCompletionSource<Int32Rect?>? _pick;
    /// <summary>
    /// Drag start in canvas units; null when no drag is in progress.
    /// </summary>
    static Point? _from;
    /// <summary>
    /// Last dragged area in bitmap pixels, which is what Finish hands back.
    /// </summary>
    static Int32Rect _area;

    /// <summary>고르기 창이 떠 있는지.</summary>
    public static bool CaptureOverlayOpen() => _pick is not null;

    /// <summary>첫 캡처가 빨리 뜨도록 고르기 창을 미리 만들어 둡니다.</summary>
    public static void Prewarm() => Build();

    /// <summary>찍어 둔 화면 위에서 영역을 고릅니다 — 그림 안의 화소 영역, 그만두면 null.</summary>
    internal static Task<Int32Rect?> PickAsync(BitmapSource screen, int left, int top)
    {
        var window = Build();
        _pick = new();
        _from = null;
        _area = default;
        _shot.Source = screen;
        _veil.Data = Veil(Rect.Empty);
        _frame.Visibility = _size.Visibility = Visibility.Collapsed;
        window.Show();
        // Placed by handle at the bitmap's screen origin and pixel size, rather than through WPF's
        // own units, so the image lines up with the grabbed screens.
        SetWindowPos(new WindowInteropHelper(window).Handle, new IntPtr(-1), left, top, screen.PixelWidth, screen.PixelHeight, 0x0040);
        window.Activate();
        window.Focus();
        return _pick.Task;
    }

    static Window Build()
    {
        if (_window is not null) return _window;
        _shot = new Image { Stretch = Stretch.Fill };
        _veil = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)) };
        _frame = new Rectangle { Stroke = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)), StrokeThickness = 1 };
        _size = new TextBlock
        {
            Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x20, 0x20, 0x20)),
            Padding = new Thickness(6, 2, 6, 2), FontSize = 12,
        };
        _canvas = new Canvas { Children = { _shot, _veil, _frame, _size } };
        // The image follows the canvas size; the veil is redrawn here only when no drag is
        // running, because Drag redraws it otherwise.
        _canvas.SizeChanged += (_, e) =>
        {
            _shot.Width = e.NewSize.Width;
            _shot.Height = e.NewSize.Height;
            if (_from is null) _veil.Data = Veil(Rect.Empty);
        };
        var window = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
            Background = Brushes.Black, Cursor = Cursors.Cross, Content = _canvas, Title = "영역 캡처",
        };
        window.MouseLeftButtonDown += (_, e) =>
        {
            _from = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
        };
        window.MouseMove += (_, e) => { if (_from is { } from) Drag(from, e.GetPosition(_canvas)); };
        window.MouseLeftButtonUp += (_, e) =>
        {
            if (_from is null) return;
            _canvas.ReleaseMouseCapture();
            _from = null;
            // A plain click or a drag under 2 pixels in either direction keeps the overlay open
            // for another try.
            if (_area.Width >= 2 && _area.Height >= 2) Finish(_area);
        };
        window.MouseRightButtonUp += (_, _) => Finish(null);
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(null); };
        // Switching to another window counts as cancelling.
        window.Deactivated += (_, _) => Finish(null);
        // Creates the native window before it is shown, so Prewarm does that work up front and
        // PickAsync has a handle for SetWindowPos.
        new WindowInteropHelper(window).EnsureHandle();
        return _window = window;
    }

    /// <summary>끄는 동안 — 고른 곳만 밝히고 화소 크기를 적습니다.</summary>
    static void Drag(Point from, Point to)
    {
        // Building a Rect from two points orders them, so dragging up or to the left also works.
        var rect = new Rect(from, to);
        // Bitmap pixels per canvas unit: a 3840-pixel-wide shot on a 1920-unit canvas gives 2, so
        // canvas point (100, 50) becomes pixel (200, 100).
        var scale = _shot.Source is BitmapSource source && _canvas.ActualWidth > 0 ? source.PixelWidth / _canvas.ActualWidth : 1;
        _area = new Int32Rect((int)Math.Round(rect.X * scale), (int)Math.Round(rect.Y * scale),
            (int)Math.Round(rect.Width * scale), (int)Math.Round(rect.Height * scale));
        _veil.Data = Veil(rect);
        Canvas.SetLeft(_frame, rect.X);
        Canvas.SetTop(_frame, rect.Y);
        _frame.Width = rect.Width;
        _frame.Height = rect.Height;
        _size.Text = $"{_area.Width} × {_area.Height}";
        Canvas.SetLeft(_size, rect.X);
        // The size label sits 22 units above the selection, or at the top edge when there is no
        // room above it.
        Canvas.SetTop(_size, Math.Max(0, rect.Y - 22));
        _frame.Visibility = _size.Visibility = Visibility.Visible;
    }

    static Geometry Veil(Rect hole)
    {
        var whole = new RectangleGeometry(new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight));
        return hole.IsEmpty ? whole : new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(hole));
    }

    static void Finish(Int32Rect? area)
    {
        // Only the first ending counts: once _pick is cleared, any later Escape, right click or
        // deactivation finds nothing to finish.
        if (_pick is not { } pick) return;
        _pick = null;
        _window?.Hide();
        _shot.Source = null;
        pick.SetResult(area);
    }

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
}
