/*
 * Lets one video thumbnail at a time be scrubbed by mouse position. Setting the attached Path
 * hooks mouse handlers on an Image. Moving over the image starts a muted, paused MediaPlayer drawn
 * into its Source and seeks to the mouse's fraction of the width. Leaving the image, changing its
 * Path, or switching its scope off stops playback and restores the bound Source. Static fields
 * hold the single active image, player and fraction, and Changed reports each start and stop with
 * the path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace AX.Shot;

/// <summary>
/// 영상 썸네일(Image) 위에서 마우스를 좌우로 움직여 장면을 훑는다 — 마우스 자리가 재생 위치다.
/// XAML: ThumbScrub.Path="{Binding ScrubPath}" ThumbScrub.Scope="axi-list". 범위마다 SetOn 으로 켜고 끈다.
/// </summary>
public static class ThumbScrub
{
    /// <summary>
    /// Holds only the scopes that are switched off, so any scope not listed here is on.
    /// </summary>
    private static readonly HashSet<string> Off = [];
    private static Image? _image;
    private static MediaPlayer? _player;
    private static double _fraction;

    /// <summary>훑기가 시작되거나(참) 끝났다 — 영상 경로와 함께.</summary>
    public static event Action<string, bool>? Changed;
    /// <summary>지금 훑고 있는 영상의 경로.</summary>
    public static string? Active { get; private set; }

    public static readonly DependencyProperty PathProperty = DependencyProperty.RegisterAttached(
        "Path", typeof(string), typeof(ThumbScrub), new PropertyMetadata(null, OnPathChanged));
    public static readonly DependencyProperty ScopeProperty = DependencyProperty.RegisterAttached(
        "Scope", typeof(string), typeof(ThumbScrub), new PropertyMetadata(""));

    public static string? GetPath(DependencyObject d) => (string?)d.GetValue(PathProperty);
    public static void SetPath(DependencyObject d, string? value) => d.SetValue(PathProperty, value);
    public static string GetScope(DependencyObject d) => (string)d.GetValue(ScopeProperty);
    public static void SetScope(DependencyObject d, string value) => d.SetValue(ScopeProperty, value);

    /// <summary>범위의 훑기를 켜고 끈다 — 끄면 그 범위에서 훑던 것을 멈춘다.</summary>
    public static void SetOn(string scope, bool on)
    {
        if (on) Off.Remove(scope); else Off.Add(scope);
        // Only a scrub running in the scope being turned off is stopped.
        if (!on && _image is { } image && GetScope(image) == scope) Stop();
    }

    private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image) return;
        // Handlers are removed before being added, so repeated Path changes never attach them
        // twice.
        image.MouseMove -= OnMove;
        image.MouseLeave -= OnLeave;
        // An image whose path changes mid-scrub is stopped first, so its old video does not keep
        // showing.
        if (ReferenceEquals(_image, image)) Stop();
        if (e.NewValue is not string) return;
        image.MouseMove += OnMove;
        image.MouseLeave += OnLeave;
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        var image = (Image)sender;
        // The width check also keeps the division below from dividing by zero.
        if (GetPath(image) is not { } path || Off.Contains(GetScope(image)) || image.ActualWidth <= 0) return;
        // For example, X = 30 on a 120-wide image gives 0.25, which seeks a quarter of the way
        // into the video.
        _fraction = Math.Clamp(e.GetPosition(image).X / image.ActualWidth, 0, 1);
        if (!ReferenceEquals(_image, image)) Start(image, path);
        Seek();
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        if (ReferenceEquals(_image, sender)) Stop();
    }

    private static void Start(Image image, string path)
    {
        Stop();
        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        // NaturalDuration is unknown until the media opens, so the first seek happens here; the
        // reference check ignores a player that has already been replaced.
        player.MediaOpened += (_, _) => { if (ReferenceEquals(_player, player)) Seek(); };
        player.Open(new Uri(path));
        player.Pause();
        // The drawing takes the current picture's size so the frame keeps the thumbnail's
        // proportions, or 16×9 when there is no sized source.
        var size = image.Source is { Width: > 0, Height: > 0 } source ? new Size(source.Width, source.Height) : new Size(16, 9);
        // SetCurrentValue leaves the Source binding in place, which is what lets Stop restore the
        // cover image.
        image.SetCurrentValue(Image.SourceProperty, new DrawingImage(new VideoDrawing { Player = player, Rect = new Rect(size) }));
        (_image, _player, Active) = (image, player, path);
        Changed?.Invoke(path, true);
    }

    private static void Seek()
    {
        // Before the media opens there is no TimeSpan, so the seek is skipped and MediaOpened
        // repeats it.
        if (_player is { NaturalDuration.HasTimeSpan: true } player)
            player.Position = TimeSpan.FromTicks((long)(player.NaturalDuration.TimeSpan.Ticks * _fraction));
    }

    private static void Stop()
    {
        if (_image is not { } image) return;
        // Active is set together with _image, so it is non-null whenever an image is active.
        var path = Active!;
        _player?.Close();
        (_image, _player, Active) = (null, null, null);
        // 묶인 표지로 되돌린다
        if (BindingOperations.GetBindingExpression(image, Image.SourceProperty) is { } binding) binding.UpdateTarget();
        else image.InvalidateProperty(Image.SourceProperty);
        // Changed is raised after the static state is cleared, so handlers already see Active as
        // null.
        Changed?.Invoke(path, false);
    }
}
