using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>찍은 그림 — 저장된(또는 저장될) 경로, 그림, 알림 글, PNG 바이트.</summary>
public sealed record ShotTaken(string Path, BitmapSource Image, string? Note, byte[]? Png)
{
    /// <summary>파일로 남았는지 — 저장 끄기면 false.</summary>
    public bool Saved { get; init; } = true;
}
