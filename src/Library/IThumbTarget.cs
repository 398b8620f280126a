using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>썸네일을 기다리는 것 — 갤러리 칸과 목록 트리의 파일 줄.</summary>
public interface IThumbTarget
{
    string Path { get; }
    /// <summary>썸네일 캐시 키.</summary>
    string Key { get; }
    /// <summary>디코딩할 폭(화소).</summary>
    int DecodeWidth { get; }
    /// <summary>그림이 왔다 — 읽지 못했으면 thumb 는 null.</summary>
    void ThumbLoaded(BitmapSource? thumb, ThumbCache.Meta meta);
    /// <summary>요청이 버려졌다 — 다시 보이면 다시 청한다.</summary>
    void ThumbDropped();
    /// <summary>잠시 못 읽었다 — 아직 그림이 없으면 다시 청하게 한다.</summary>
    void ThumbRetry();
}
