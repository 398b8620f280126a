using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace EVRARO;

/// <summary>격자의 한 칸 — 파일 하나에 묶이는 보기 전용 기록.</summary>
public sealed class ShotItem : INotifyPropertyChanged, IThumbTarget, IMasonryItem
{
    /// <summary>격자의 보기 설정.</summary>
    public static ShotViewOptions View { get; set; } = new ShotViewOptions();
    /// <summary>표지를 디코딩할 폭(화소).</summary>
    public static int ThumbPixels { get; set; } = 256;
    private readonly ThumbLoader? _loader;
    private readonly Action<ShotItem, int>? _rated;
    private BitmapSource? _thumb;
    private bool _asked;
    private bool _stale;
    private bool _playing;
    private CancellationTokenSource? _videoAsk;
    private double _ratio;
    private bool _edited;
    private int _rating;
    private string _durationText = "";
    private string _sizeText = "";

    public ShotItem(FileInfo file, string key, ThumbLoader? loader = null,
                    ThumbCache.Meta? meta = null, string folder = "", int rating = 0,
                    Action<ShotItem, int>? rated = null)
    {
        Path = file.FullName; Name = file.Name; Bytes = file.Length;
        Written = file.LastWriteTime; Key = key; Folder = folder;
        IsBoard = ShotBoards.IsBoardFile(file.Name);
        // A board file is never treated as a video, even if its extension is listed as one.
        IsVideo = !IsBoard && ShotWindow.IsVideoPath(file.Name);
        _rating = rating;
        _rated = rated;
        _loader = loader;
        if (meta is { } m) Apply(m);
    }

    public string Path { get; }
    public string Name { get; }
    public long Bytes { get; }
    public DateTime Written { get; }
    /// <summary>썸네일 캐시 키.</summary>
    public string Key { get; }
    /// <summary>모아보기에서 이 칸이 온 하위 폴더의 상대 경로.</summary>
    public string Folder { get; }
    /// <summary>캔버스 문서(.axb).</summary>
    public bool IsBoard { get; }
    /// <summary>영상 칸 — 표지는 따로 만든다.</summary>
    public bool IsVideo { get; }

    public string DateText => Written.ToString("yyyy-MM-dd HH:mm");
    public string BytesText => ShotWindow.Megabytes(Bytes);
    /// <summary>종류 — 캔버스, 영상, 작도본, 아니면 확장자(PNG 따위).</summary>
    public string Kind => IsBoard ? "캔버스" : IsVideo ? "영상" : Edited ? "작도본"
        : System.IO.Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
    /// <summary>보관 형식 — 확장자를 대문자로.</summary>
    public string FormatText => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
    /// <summary>보기의 설명 한 줄 — 갈무리(해상도·형식), 캔버스(형식), 영상(재생 시간·형식) 의 모양을 한곳에서 고른다.</summary>
    public string InfoLine => View.InfoLine(IsVideo ? DurationText : IsBoard ? "" : SizeText, BytesText, FormatText);
    /// <summary>보기 설정이 바뀌었을 때 — 칸의 내용이 아니라 보이는 방식을 알린다.</summary>
    public void InfoChanged() => Changed(nameof(InfoLine));
    /// <summary>영상 재생 시간 (m:ss).</summary>
    public string DurationText
    {
        get => _durationText;
        // BadgeText, SubText and InfoLine are derived from this value, so each of them is notified
        // too.
        private set { if (_durationText == value) return; _durationText = value; Changed(nameof(DurationText)); Changed(nameof(BadgeText)); Changed(nameof(SubText)); Changed(nameof(InfoLine)); }
    }
    /// <summary>표지의 글자 — 영상은 재생 시간, 그 밖은 해상도.</summary>
    public string BadgeText => IsVideo ? DurationText : SizeText;
    /// <summary>부제 — 하위 폴더 · 종류 · 크기(영상은 재생 시간)의 이어붙임.</summary>
    public string SubText => string.Join(" · ", new[] { Folder, Kind, IsVideo ? DurationText : IsBoard ? "" : SizeText }.Where(s => s.Length > 0));
    /// <summary>지금 이 칸의 영상이 재생 중인가.</summary>
    public bool Playing
    {
        get => _playing;
        set { if (_playing == value) return; _playing = value; Changed(nameof(PlayPath)); }
    }
    /// <summary>재생 중일 때만 경로, 아니면 null.</summary>
    public string? PlayPath => _playing ? Path : null;
    /// <summary>재생을 누를 수 있는 영상 — 화소 수가 2560×1440 보다 작은 것만.</summary>
    public bool Playable => IsVideo && Pixels > 0 && Pixels < 3686400;
    /// <summary>영상 칸의 경로 — 그 밖은 null.</summary>
    public string? ScrubPath => IsVideo ? Path : null;

    /// <summary>시각을 m:ss(한 시간이 넘으면 h:mm:ss) 로 매긴다.</summary>
    public static string Clock(double seconds)
    {
        // Rounds to whole seconds and clamps negatives to zero. For example, 125.4 gives 2:05 and
        // 3725 gives 1:02:05.
        var t = TimeSpan.FromSeconds(Math.Max(0.0, Math.Round(seconds)));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>마우스를 올렸을 때 보이는 설명 — 보기가 숨겼던 이름과 날짜를 돌려준다.</summary>
    public string Tip => $"{Name}\n{Written:yyyy-MM-dd HH:mm:ss} · {BytesText}"
        + (IsBoard ? "\n캔버스(.axb) · 두 번 눌러 열기"
            : IsVideo ? "\n영상 · 두 번 눌러 재생"
            : (Edited ? "\n작도본 · 도형을 다시 고칠 수 있습니다" : "") + "\n두 번 눌러 작도");

    public BitmapSource? Thumb
    {
        get
        {
            if (IsVideo)
            {
                // A video cell starts at most one load until DropVideo resets _asked, however
                // often the binding reads Thumb.
                if (!_asked) { _asked = true; _ = LoadVideoAsync(); }
                return _thumb;
            }
            if (_thumb == null || _stale)
            {
                // _asked blocks duplicate requests while one is queued. ThumbDropped and Release
                // reset it.
                if (!_asked && _loader != null)
                {
                    // A cache hit is taken at once and leaves _asked unset, so the next read can
                    // peek again without queueing a request.
                    if (_loader.Peek(Key, ThumbPixels) is { } hit) { _thumb = hit; _stale = false; }
                    else { _asked = true; _loader.Request(this); }
                }
            }
            return _thumb;
        }
    }

    /// <summary>
    /// 영상 표지 — 먼저 재생 시간과 해상도를 읽고, 캐시에 없으면 표지 그림을 만든다.
    /// </summary>
    private async Task LoadVideoAsync()
    {
        // A newer load cancels the older one, so two loads never both write the duration and the
        // picture.
        _videoAsk?.Cancel();
        var ask = _videoAsk = new CancellationTokenSource();
        var token = ask.Token;
        try
        {
            if (await Thumbnails.InfoAsync(Path, token) is var info && info is not null
                && !token.IsCancellationRequested)
            {
                DurationText = Clock(info.Value.Seconds);
                if (info.Value.Width > 0 && info.Value.Height > 0)
                    Apply(new ThumbCache.Meta(info.Value.Width, info.Value.Height, false));
            }
            var width = ThumbPixels;
            // Width is read once, so Peek and Remember use the same size even if ThumbPixels
            // changes during the await. The picture is only generated when the cache misses.
            BitmapSource? picture = _loader?.Peek(Key, width);
            picture ??= await Thumbnails.ForAsync(Path, width, token);
            // A cancelled load must not overwrite the picture of a newer load or of a cell that
            // has been released.
            if (picture is not null && !token.IsCancellationRequested)
            {
                _thumb = picture;
                _loader?.Remember(Key, width, picture);
                Changed(nameof(Thumb));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            CrashGuard.Log("shot-video-thumb", ex);
        }
        finally
        {
            // Clear the field only if no newer load has taken it, so that a later request can
            // still be cancelled by DropVideo or the next load.
            if (ReferenceEquals(_videoAsk, ask)) _videoAsk = null;
            ask.Dispose();
        }
    }

    /// <summary>영상 칸의 표지를 놓고 읽기를 멈춘다.</summary>
    private void DropVideo()
    {
        // Cancel can throw if LoadVideoAsync has already disposed this source in its finally
        // block.
        try { _videoAsk?.Cancel(); } catch (ObjectDisposedException) { /* 이미 버려진 칸 */ }
        _videoAsk = null; _thumb = null; _asked = false;
    }

    /// <summary>해상도(가로 × 세로) — 캔버스는 비어 있다.</summary>
    public string SizeText
    {
        get => _sizeText;
        private set { if (_sizeText == value) return; _sizeText = value; Changed(nameof(SizeText)); Changed(nameof(BadgeText)); Changed(nameof(SubText)); Changed(nameof(InfoLine)); }
    }
    public long Pixels { get; private set; }

    /// <summary>가로/세로 비 — 모아보기(Grid)에서는 늘 16:9.</summary>
    public double Ratio => View.Grid ? 16.0 / 9.0 : _ratio;
    public event Action<ShotItem>? RatioKnown;
    /// <summary>작도본 여부.</summary>
    public bool Edited
    {
        get => _edited;
        // Tip, Kind and SubText read Edited, so they are notified with it.
        private set { if (_edited == value) return; _edited = value; Changed(nameof(Edited)); Changed(nameof(Tip)); Changed(nameof(Kind)); Changed(nameof(SubText)); }
    }

    /// <summary>
    /// 평점 0–5 — 값이 바뀌면 알린다.
    /// </summary>
    public int Rating
    {
        get => _rating;
        set
        {
            // Out-of-range values are clamped, so 7 becomes 5. The callback only runs on a real
            // change.
            value = Math.Clamp(value, 0, 5);
            if (_rating == value) return;
            _rating = value;
            Changed(nameof(Rating));
            _rated?.Invoke(this, value);
        }
    }

    /// <summary>크기 정보를 적용한다 — 해상도·화소 수·작도본 여부·비.</summary>
    public void Apply(ThumbCache.Meta meta)
    {
        // A zero or negative size is ignored entirely, so Edited, Pixels and the ratio keep their
        // earlier values.
        if (meta.Width <= 0 || meta.Height <= 0) return;
        if (!IsBoard) SizeText = $"{meta.Width} × {meta.Height}";
        // The cast to long avoids int overflow. For example, 50000 × 50000 = 2,500,000,000, which
        // is past int.MaxValue.
        Pixels = (long)meta.Width * meta.Height;
        Edited = meta.Edited;
        var wanted = (double)meta.Width / meta.Height;
        // The 0.001 tolerance stops RatioKnown from firing again for the same ratio after
        // rounding. The first valid size always fires it, because _ratio starts at 0.
        if (Math.Abs(wanted - _ratio) > 0.001)
        {
            _ratio = wanted;
            RatioKnown?.Invoke(this);
        }
    }

    /// <summary>이 칸이 아직 이 그림을 들고 있는가.</summary>
    public bool Holds(BitmapSource? image) => ReferenceEquals(_thumb, image);

    /// <summary>그림을 놓는다 — 다시 보이면 새로 읽는다.</summary>
    public void Release()
    {
        // A video cell also cancels its load in flight.
        if (IsVideo) { DropVideo(); return; }
        _thumb = null;
        _asked = false;
    }

    void IThumbTarget.ThumbLoaded(BitmapSource? thumb, ThumbCache.Meta meta)
    {
        Apply(meta);
        // When a refresh kept the old picture on show, a load that returns no picture leaves that
        // old picture in place. A real picture always replaces it, and the stale mark is cleared
        // either way.
        if (thumb != null || !_stale) _thumb = thumb;
        _stale = false;
        Changed(nameof(Thumb));
    }
    void IThumbTarget.ThumbDropped() => _asked = false;
    void IThumbTarget.ThumbRetry()
    {
        // Only re-notify when no request is outstanding, so the binding rereads Thumb and asks
        // again.
        if (_thumb == null || _stale) { if (!_asked) Changed(nameof(Thumb)); }
    }

    int IThumbTarget.DecodeWidth => ThumbPixels;

    /// <summary>파일이 바뀌었다 — 옛 그림은 표지로 남겨 두고 새 그림이 오면 건너간다.</summary>
    public void Refresh()
    {
        if (IsVideo) { DropVideo(); Changed(nameof(Thumb)); return; }
        // A cell counts as stale only when it has a picture to keep on show while the new one
        // loads.
        _stale = _thumb != null; _asked = false;
        Changed(nameof(Thumb));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

}
