using System.IO;

namespace AX.Shot;

/// <summary>라이브러리가 영상으로 보여 주는 파일과, 영상과 함께 지울 곁딸린 파일.</summary>
public static class MediaFolders
{
    /// <summary>목록에 드는 영상 확장자.</summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".webm", ".mkv", ".mov", ".avi", ".wmv", ".m4v" };

    private static readonly string[] Companions = [".srt", ".vtt", ".ass"];

    public static bool IsListedVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));

    /// <summary>영상 옆의 같은 이름 자막 파일 — 있는 것만.</summary>
    public static IEnumerable<string> CompanionsForDelete(string? path) => path is null ? []
        : Companions.Select(ext => Path.ChangeExtension(path, ext)).Where(File.Exists);
}
