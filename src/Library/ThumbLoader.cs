using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AX.Shot;

/// <summary>
/// 썸네일을 UI 밖에서 요청한 폭으로 디코딩한다 — 나중에 청한 것부터. 메모리 캐시(예산을 넘으면 오래된 것부터 놓고 Evicted)와
/// .axe-thumbs 디스크 캐시(원본이 폭보다 크면 JPEG 으로 남긴다)를 둔다.
/// </summary>
public sealed class ThumbLoader : IDisposable
{
    /// <summary>
    /// Decode widths are snapped to these values so nearby sizes share cache entries.
    /// </summary>
    private static readonly int[] Buckets = [64, 96, 128, 192, 256, 384, 512, 768, 1024];
    /// <summary>
    /// 384 &lt;&lt; 20 bytes is 384 MiB of estimated pixel data.
    /// </summary>
    private const long Budget = 384L << 20;

    private readonly ThumbCache _cache;
    private readonly Dispatcher _dispatcher;
    private readonly Lock _gate = new();
    /// <summary>
    /// Each memory entry points at its node in _recent. The front of the list is the most recently
    /// used, so eviction takes from the back.
    /// </summary>
    private readonly Dictionary<(string Key, int Width), LinkedListNode<(string Key, int Width, BitmapSource Image)>> _memory = [];
    private readonly LinkedList<(string Key, int Width, BitmapSource Image)> _recent = new();
    /// <summary>
    /// Used as a stack: the last request is decoded first.
    /// </summary>
    private readonly List<IThumbTarget> _queue = [];
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private long _bytes;

    public ThumbLoader(ThumbCache cache, Dispatcher dispatcher)
    {
        _cache = cache;
        _dispatcher = dispatcher;
        // Two workers run on the thread pool until _stop is cancelled.
        for (var i = 0; i < 2; i++) Task.Run(Work);
    }

    /// <summary>메모리 예산을 넘겨 놓은 그림 — 키와 그림.</summary>
    public event Action<string, BitmapSource>? Evicted;

    /// <summary>폭을 정해진 크기 가운데 그보다 크거나 같은 첫 것으로 올린다.</summary>
    public static int Bucket(double width) => Buckets.FirstOrDefault(b => b >= width) is var b and > 0 ? b : Buckets[^1];

    /// <summary>메모리에 있는 그림.</summary>
    public BitmapSource? Peek(string key, int width)
    {
        lock (_gate)
        {
            // A hit moves to the front and so becomes the last candidate for eviction.
            if (!_memory.TryGetValue((key, width), out var node)) return null;
            _recent.Remove(node);
            _recent.AddFirst(node);
            return node.Value.Image;
        }
    }

    /// <summary>그림을 메모리에 둔다 — 예산을 넘으면 오래된 것을 놓는다.</summary>
    public void Remember(string key, int width, BitmapSource? picture)
    {
        if (picture is null) return;
        List<(string Key, int Width, BitmapSource Image)> gone = [];
        lock (_gate)
        {
            // A replaced entry's size is subtracted first, so _bytes stays the sum of the pictures
            // held.
            if (_memory.Remove((key, width), out var old)) { _recent.Remove(old); _bytes -= Size(old.Value.Image); }
            _memory[(key, width)] = _recent.AddFirst((key, width, picture));
            _bytes += Size(picture);
            // Count > 1 keeps the newest picture even when it alone is over budget.
            while (_bytes > Budget && _recent.Count > 1 && _recent.Last is { } last)
            {
                _recent.RemoveLast();
                _memory.Remove((last.Value.Key, last.Value.Width));
                _bytes -= Size(last.Value.Image);
                gone.Add(last.Value);
            }
        }
        // Evicted is raised on the dispatcher after the lock is released, so handlers never run
        // under _gate.
        if (gone.Count > 0) _dispatcher.BeginInvoke(() => { foreach (var g in gone) Evicted?.Invoke(g.Key, g.Image); });
    }

    /// <summary>
    /// The estimate is 4 bytes per pixel; for example, 256×192 comes to 196,608 bytes.
    /// </summary>
    private static long Size(BitmapSource image) => (long)image.PixelWidth * image.PixelHeight * 4;

    /// <summary>썸네일을 청한다 — 다 되면 target.ThumbLoaded 를 UI 에서 부른다.</summary>
    public void Request(IThumbTarget target)
    {
        lock (_gate) _queue.Add(target);
        _signal.Release();
    }

    private async Task Work()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token); }
            catch (OperationCanceledException) { return; }
            IThumbTarget target;
            lock (_gate)
            {
                // The queue can be empty while the semaphore still counts releases, for example
                // after Dispose clears it.
                if (_queue.Count == 0) continue;
                target = _queue[^1];
                _queue.RemoveAt(_queue.Count - 1);
            }
            Load(target);
        }
    }

    private void Load(IThumbTarget target)
    {
        var (key, width, path) = (target.Key, target.DecodeWidth, target.Path);
        // The metadata is read before the try so both catch paths can pass it on.
        var meta = _cache.Find(key);
        try
        {
            var picture = Peek(key, width);
            var disk = _cache.PicturePath(key, width);
            if (picture is null && File.Exists(disk))
            {
                // 깨진 캐시(쓰다 멈춘 파일 따위)는 건너뛰고 원본에서 다시 만든다 · 아래 Store 가 덮어쓴다
                try { picture = Decode(disk, 0, out _); }
                catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or COMException or OverflowException) { }
            }
            if (picture is null)
            {
                (int Width, int Height) size;
                picture = ShotBoards.IsBoardFile(path) ? Board(path, width, out size) : Decode(path, width, out size);
                // Original size is noted only when no metadata exists or its width is 0. The
                // edited flag is probed only for .png paths.
                if (meta is not { Width: > 0 })
                {
                    meta = new ThumbCache.Meta(size.Width, size.Height, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && ShotFile.ProbePng(path).Edited);
                    _cache.Note(key, meta.Value);
                }
                // Only sources wider than 1.5× the request are stored on disk. At width 256 the
                // threshold is 384: a 400-pixel source is stored, a 380-pixel one is decoded from
                // the original each time.
                if (size.Width > width * 1.5) Store(picture, disk);
            }
            // Cache hits are remembered again too, which refreshes their place in the recency
            // order.
            Remember(key, width, picture);
            var found = meta ?? default;
            _dispatcher.BeginInvoke(() => target.ThumbLoaded(picture, found));
        }
        catch (IOException)
        {
            // 아직 쓰는 중인 파일 — 잠시 뒤 다시 청하게 한다.
            _dispatcher.BeginInvoke(target.ThumbDropped);
            // The retry runs only if the delay completes. Cancelling _stop in Dispose skips it.
            Task.Delay(1500, _stop.Token).ContinueWith(_ => _dispatcher.BeginInvoke(target.ThumbRetry), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException
            or COMException or UnauthorizedAccessException or OverflowException)
        {
            var found = meta ?? default;
            _dispatcher.BeginInvoke(() => target.ThumbLoaded(null, found));
        }
    }

    /// <summary>그림 파일을 폭 width(0 이면 그대로)로 디코딩한다 — 원본 크기도 돌려준다.</summary>
    private static BitmapSource Decode(string path, int width, out (int Width, int Height) size)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // With DelayCreation the frame gives the pixel size without a full decode; the stream is
        // then rewound for the real load.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        size = (frame.PixelWidth, frame.PixelHeight);
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads everything before the stream is disposed. Freezing lets the picture cross
        // to the UI thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = stream;
        // A picture is never scaled up. Only the width is set, so the height keeps the aspect
        // ratio.
        if (width > 0 && size.Width > width) image.DecodePixelWidth = width;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>캔버스(.axb)의 미리 보기를 UI 에서 그려 폭 width 로 줄인다 — 보드 크기도 돌려준다.</summary>
    private BitmapSource Board(string path, int width, out (int Width, int Height) size)
    {
        var (read, error) = ShotBoards.Load(path);
        // An IOException is rethrown as is, so Load takes its retry path. Any other failure
        // becomes FileFormatException and yields no picture.
        if (read is null) throw error as IOException ?? (Exception)new FileFormatException(error?.Message);
        // The preview is drawn on the UI thread, and this worker blocks until it is done.
        var preview = _dispatcher.Invoke(() => ShotBoards.Preview(read.Scene));
        size = (preview.PixelWidth, preview.PixelHeight);
        if (preview.PixelWidth <= width) return preview;
        // For example, a 2000-pixel preview at width 256 scales by 0.128.
        var scale = (double)width / preview.PixelWidth;
        var small = new TransformedBitmap(preview, new System.Windows.Media.ScaleTransform(scale, scale));
        small.Freeze();
        return small;
    }

    /// <summary>디스크 캐시에 JPEG 으로 남긴다 — 못 쓰면 그만이다.</summary>
    private static void Store(BitmapSource picture, string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using var file = File.Create(path);
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_gate)
        {
            _queue.Clear();
            _memory.Clear();
            _recent.Clear();
            _bytes = 0;
        }
    }
}
