using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EVRARO;

/// <summary>
/// 목록 트리의 한 줄 — 폴더(펼침 꺾쇠, 파일 수, 캡처 폴더 표시) 또는 파일(썸네일, 별점). 끌어 놓을 자리 표시와 이름 바꾸기 칸을 가진다.
/// </summary>
public sealed class FolderRowItem : INotifyPropertyChanged, IThumbTarget
{
    /// <summary>줄의 모양 — 보기 설정에서 온다.</summary>
    public static TreeRowLook Look
    {
        get => _look;
        set
        {
            _look = value;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Look)));
        }
    }
    private static TreeRowLook _look = TreeRowLook.Of(ShotViewOptions.Defaults);
    /// <summary>Look 이 바뀌었다 — XAML 의 정적 묶음이 따라온다.</summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;
    /// <summary>썸네일을 디코딩할 폭(화소).</summary>
    public static int ThumbPixels { get; set; } = 128;
    /// <summary>썸네일을 쥔 줄 — 썸네일 키로. 로더가 그림을 놓으면 여기서 찾아 놓게 한다.</summary>
    public static Dictionary<string, FolderRowItem> Held { get; } = [];
    public static ThumbLoader? Loader { get; set; }
    /// <summary>썸네일 캐시가 든 라이브러리 뿌리.</summary>
    public static string? ThumbRoot { get; set; }

    private FolderRow _row;
    private BitmapSource? _thumb;
    private bool _asked, _stale, _isCapture, _editing;
    private string _drop = "";
    private string? _thumbKey;

    public FolderRowItem(FolderRow row) => _row = row;

    /// <summary>줄을 가리는 키 — 파일은 경로, 폴더는 "dir:" + 상대 경로.</summary>
    public static string KeyOf(FolderRow row) => row.File?.FullName ?? "dir:" + row.Node.Relative;

    public string Key => KeyOf(_row);
    public FolderNode Node => _row.Node;
    public FileInfo? File => _row.File;
    public bool IsFile => _row.File is not null;
    public bool IsRoot => !IsFile && _row.Node.IsRoot;
    public bool Open => _row.Open;
    public bool HasChildren => _row.HasChildren;
    public string FullPath => _row.File?.FullName ?? _row.Node.FullPath;
    /// <summary>폴더의 상대 경로 — 파일 줄은 든 폴더의.</summary>
    public string Relative => _row.Node.Relative;
    public string Name => _row.File?.Name ?? _row.Node.Name;
    public bool IsBoard => IsFile && ShotBoards.IsBoardFile(Name);
    public bool IsVideo => IsFile && ShotWindow.IsVideoPath(Name);
    /// <summary>영상 줄의 경로 — 훑어보기용, 그 밖은 null.</summary>
    public string? ScrubPath => IsVideo ? FullPath : null;
    /// <summary>펼침 꺾쇠를 보인다 — 뿌리가 아닌, 속이 있는 폴더.</summary>
    public bool ShowsChevron => !IsFile && !IsRoot && HasChildren;
    public Thickness Indent => new(4 + _row.Depth * 14, 0, 0, 0);
    /// <summary>줄 높이 — 폴더 28, 파일은 보기 모양을 따른다.</summary>
    public double Height => !IsFile ? 28 : Look.Mode switch
    {
        ShotViewMode.Tiles => Look.CardHeight + 6,
        ShotViewMode.List => Look.RowHeight + 4,
        _ => 24,
    };
    public double CardWidth => Look.CardWidth;
    public double ThumbWidth => Look.Mode == ShotViewMode.Tiles ? Look.CardWidth : Look.ListThumbWidth;
    public bool ShowsName => !IsFile || !Look.ThumbsOnly || Look.Mode != ShotViewMode.Tiles;
    /// <summary>폴더는 든 파일 수(아래 폴더까지), 파일은 날짜.</summary>
    public string CountText => IsFile ? "" : _row.Node.DeepCount.ToString();
    public string DateText => _row.File?.LastWriteTime.ToString("yyyy-MM-dd HH:mm") ?? "";
    public string BytesText => _row.File is { } f ? ShotWindow.Megabytes(f.Length) : "";
    public int Rating => IsFile ? ShotHost.Window?.LibraryRating(FullPath) ?? 0 : 0;
    /// <summary>갤러리에서 별점을 바꾸면 트리의 별도 따라 그린다.</summary>
    internal void Rerate() => Changed(nameof(Rating));

    /// <summary>캡처가 저장되는 폴더.</summary>
    public bool IsCapture { get => _isCapture; set => Set(ref _isCapture, value); }
    /// <summary>끌어 놓을 자리 표시 — "", "Into", "Above", "Below".</summary>
    public string Drop { get => _drop; set => Set(ref _drop, value); }
    /// <summary>이름 바꾸기 칸을 보인다.</summary>
    public bool Editing { get => _editing; set => Set(ref _editing, value); }

    public BitmapSource? Thumb
    {
        get
        {
            if (!IsFile || _asked || (_thumb is not null && !_stale)) return _thumb;
            _asked = true;
            if (IsVideo) _ = LoadVideoAsync();
            else if (Loader is { } loader)
            {
                if (loader.Peek(ThumbKey, ThumbPixels) is { } hit) { Keep(hit); _asked = false; }
                else loader.Request(this);
            }
            return _thumb;
        }
    }

    private string ThumbKey => _thumbKey ??= _row.File is { } f ? ThumbCache.Key(f.FullName, f.Length, f.LastWriteTimeUtc) : "";

    private async Task LoadVideoAsync()
    {
        var width = ThumbPixels;
        var picture = Loader?.Peek(ThumbKey, width) ?? await Thumbnails.ForAsync(FullPath, width, CancellationToken.None);
        if (picture is null) return;
        Loader?.Remember(ThumbKey, width, picture);
        Keep(picture);
    }

    private void Keep(BitmapSource picture)
    {
        _thumb = picture;
        _stale = false;
        Held[ThumbKey] = this;
        Changed(nameof(Thumb));
    }

    /// <summary>줄 자료를 새것으로 — 같은 줄을 다시 쓴다.</summary>
    public FolderRowItem Update(FolderRow row)
    {
        if (row == _row) return this;
        var fileChanged = row.File?.LastWriteTimeUtc != _row.File?.LastWriteTimeUtc || row.File?.Length != _row.File?.Length;
        _row = row;
        if (fileChanged) { _thumbKey = null; RestageThumb(); }
        Changed(null);
        return this;
    }

    /// <summary>파일 수가 바뀌었다.</summary>
    public void Recount() => Changed(nameof(CountText));

    /// <summary>썸네일 폭이 바뀌었다 — 옛 그림을 보이며 새로 읽는다.</summary>
    public void RestageThumb()
    {
        _stale = _thumb is not null;
        _asked = false;
        Changed(nameof(Thumb));
    }

    /// <summary>보기 크기가 바뀌었다 — 크기에 딸린 값을 알린다.</summary>
    public void LookResized()
    {
        Changed(nameof(Height));
        Changed(nameof(CardWidth));
        Changed(nameof(ThumbWidth));
        Changed(nameof(ShowsName));
    }

    /// <summary>썸네일을 놓는다 — 다시 보이면 새로 읽는다.</summary>
    public void ReleaseThumb()
    {
        _thumb = null;
        _asked = false;
        Changed(nameof(Thumb));
    }

    public bool Holds(BitmapSource image) => ReferenceEquals(_thumb, image);

    /// <summary>파일 줄을 연다 — 그림은 작도, 캔버스는 편집, 영상은 재생.</summary>
    public void Activate() => ShotHost.Window?.ActivateRow(this);

    string IThumbTarget.Path => FullPath;
    string IThumbTarget.Key => ThumbKey;
    int IThumbTarget.DecodeWidth => ThumbPixels;

    void IThumbTarget.ThumbLoaded(BitmapSource? thumb, ThumbCache.Meta meta)
    {
        if (thumb is not null) Keep(thumb);
        else if (!_stale) _thumb = null;
    }

    void IThumbTarget.ThumbDropped() => _asked = false;

    void IThumbTarget.ThumbRetry()
    {
        if ((_thumb is null || _stale) && !_asked) Changed(nameof(Thumb));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    private void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
