using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AX.Shot;

/// <summary>
/// 라이브러리의 .axe-thumbs — 파일마다 잰 크기(Meta)를 meta.txt 에 한 줄씩 덧붙여 두고, 썸네일 그림 파일의 자리를 정한다.
/// </summary>
public sealed class ThumbCache(string root)
{
    /// <summary>썸네일 폴더 이름.</summary>
    public const string FolderName = ".axe-thumbs";

    /// <summary>그림의 폭·높이와 작도본 여부.</summary>
    public readonly record struct Meta(int Width, int Height, bool Edited);

    private readonly ConcurrentDictionary<string, Meta> _meta = new();
    private readonly Lock _write = new();

    public string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    public string Folder => Path.Combine(Root, FolderName);
    private string MetaPath => Path.Combine(Folder, "meta.txt");

    /// <summary>파일 하나의 키 — 경로·길이·쓴 시각이 같으면 같다.</summary>
    public static string Key(string path, long length, DateTime writtenUtc)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{path.ToUpperInvariant()}|{length}|{writtenUtc.Ticks}")))[..24];

    /// <summary>meta.txt 를 읽는다 — 망가진 줄은 건너뛴다.</summary>
    public void Load()
    {
        try
        {
            foreach (var line in File.ReadLines(MetaPath))
            {
                var p = line.Split('\t');
                if (p.Length == 4 && int.TryParse(p[1], out var w) && int.TryParse(p[2], out var h))
                    _meta[p[0]] = new Meta(w, h, p[3] == "1");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public Meta? Find(string key) => _meta.TryGetValue(key, out var meta) ? meta : null;

    /// <summary>크기를 이미 쟀는가.</summary>
    public bool Probed(string key) => _meta.ContainsKey(key);

    /// <summary>잰 크기를 적는다 — 새것이면 meta.txt 에 덧붙인다.</summary>
    public void Note(string key, Meta meta)
    {
        if (_meta.TryGetValue(key, out var old) && old == meta) return;
        _meta[key] = meta;
        try
        {
            lock (_write)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(MetaPath, $"{key}\t{meta.Width}\t{meta.Height}\t{(meta.Edited ? 1 : 0)}\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>폭 width 의 썸네일 그림 파일 자리.</summary>
    public string PicturePath(string key, int width) => Path.Combine(Folder, key[..2], $"{key}-{width}.jpg");
}
