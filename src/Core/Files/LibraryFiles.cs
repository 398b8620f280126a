using System.IO;

namespace AX.Ui.Shell;

/// <summary>보관함 파일 옮기기·복사·이름 바꾸기. 이름이 겹치면 "이름 (2)" 로 비켜 간다.</summary>
public static class LibraryFiles
{
    /// <summary>옮기거나 복사한 결과 한 건 — 실패면 To 가 null, Error 에 까닭.</summary>
    public sealed record Outcome(string From, string? To, string? Error);

    private static readonly char[] Forbidden = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>path 가 folder 이거나 그 안에 있는지. 이름 앞부분만 같은 폴더("a" 와 "ab")는 안이 아니다.</summary>
    public static bool Inside(string folder, string? path)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
        var (f, p) = (Full(folder), Full(path));
        return p.Equals(f, StringComparison.OrdinalIgnoreCase)
            || p.Length > f.Length && p.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && (Path.EndsInDirectorySeparator(f) || p[f.Length] == Path.DirectorySeparatorChar || p[f.Length] == Path.AltDirectorySeparatorChar);
    }

    /// <summary>두 경로가 같은 곳인지 — 대소문자와 끝의 구분자는 보지 않는다.</summary>
    public static bool Same(string a, string b) => string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>folder 안에서 name 이 비어 있으면 그대로, 아니면 "이름 (2).확장자", "이름 (3).확장자" … · held 가 쥐었다는 이름도 피한다.</summary>
    public static string FreePath(string folder, string name, bool isFolder = false, Func<string, bool>? held = null)
    {
        var stem = isFolder ? name : Path.GetFileNameWithoutExtension(name);
        var ext = isFolder ? "" : Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path) || held?.Invoke(path) == true; n++)
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }

    /// <summary>파일·폴더를 정확히 그 경로로 옮긴다(되돌리기). 다른 드라이브의 폴더는 복사한 뒤 지운다.</summary>
    public static void MoveTo(string from, string to)
    {
        if (!Directory.Exists(from)) { File.Move(from, to); return; }
        if (string.Equals(Path.GetPathRoot(Full(from)), Path.GetPathRoot(Full(to)), StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(from, to);
            return;
        }
        if (File.Exists(to) || Directory.Exists(to)) throw new IOException("같은 이름이 이미 있습니다 · " + Path.GetFileName(to)); // 있는 폴더에 섞지 않는다
        CopyFolder(from, to);
        Directory.Delete(from, true);
    }

    /// <summary>폴더 안으로 옮긴다. keepBoth 면 겹치는 이름을 비켜 가고, 아니면 그 건은 실패로 남긴다.
    /// 이미 그 폴더에 있는 것은 건너뛰고, 그만두면 거기까지의 결과를 돌려준다.</summary>
    public static List<Outcome> MoveInto(IEnumerable<string> paths, string folder, bool keepBoth, IProgress<int>? progress, CancellationToken token) =>
        Each(paths, folder, progress, token, (from, name, isFolder) =>
        {
            if (string.Equals(Path.GetDirectoryName(Full(from)), Full(folder), StringComparison.OrdinalIgnoreCase)) return null;
            var to = Path.Combine(folder, name);
            if (File.Exists(to) || Directory.Exists(to))
            {
                if (!keepBoth) throw new IOException("같은 이름이 이미 있습니다"); // 이름은 Each 가 앞에 붙인다
                to = FreePath(folder, name, isFolder);
            }
            MoveTo(from, to);
            return to;
        });

    /// <summary>폴더 안으로 복사한다 — 겹치는 이름은 비켜 간다.</summary>
    public static List<Outcome> CopyInto(IEnumerable<string> paths, string folder, IProgress<int>? progress, CancellationToken token) =>
        Each(paths, folder, progress, token, (from, name, isFolder) =>
        {
            var to = FreePath(folder, name, isFolder);
            if (isFolder) CopyFolder(from, to);
            else File.Copy(from, to);
            return to;
        });

    private static List<Outcome> Each(IEnumerable<string> paths, string folder, IProgress<int>? progress, CancellationToken token, Func<string, string, bool, string?> act)
    {
        var outcomes = new List<Outcome>();
        var count = 0;
        foreach (var from in paths)
        {
            if (token.IsCancellationRequested) break;
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(from));
            var isFolder = Directory.Exists(from);
            try
            {
                if (isFolder && Inside(from, folder)) throw new IOException("폴더를 제 안으로 넣을 수 없습니다");
                if (act(from, name, isFolder) is { } to) outcomes.Add(new(from, to, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                outcomes.Add(new(from, null, name + " · " + EVRARO.FileErrors.Describe(ex)));
            }
            progress?.Report(++count);
        }
        return outcomes;
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        try
        {
            foreach (var file in Directory.EnumerateFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.EnumerateDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { Directory.Delete(to, true); } catch (Exception gone) when (gone is IOException or UnauthorizedAccessException) { } // 반쯤 복사한 폴더는 남기지 않는다
            throw;
        }
    }

    /// <summary>같은 폴더 안에서 이름을 바꾸고 새 경로를 돌려준다. 파일은 확장자를 그대로 둔다.</summary>
    public static string Rename(string path, string? name)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Forbidden) >= 0)
            throw new ArgumentException("이름에 쓸 수 없는 글자가 있습니다 · \\ / : * ? \" < > |");
        var full = Full(path);
        var isFolder = Directory.Exists(full);
        var to = Path.Combine(Path.GetDirectoryName(full) ?? "", isFolder ? name : name + Path.GetExtension(full));
        var sameName = string.Equals(to, full, StringComparison.OrdinalIgnoreCase);
        if (!sameName && (File.Exists(to) || Directory.Exists(to))) throw new IOException("같은 이름이 이미 있습니다 · " + Path.GetFileName(to));
        if (to == full) return to;
        if (isFolder) Directory.Move(full, to);
        else File.Move(full, to);
        return to;
    }

    /// <summary>parent 안에 비어 있는 이름으로 새 폴더를 만든다.</summary>
    public static string MakeFolder(string parent, string name)
    {
        var path = FreePath(parent, name, true);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>붙인 그림을 "붙여넣기 날짜 시각.png" 로 쓴다 — 같은 이름이 있으면 비켜 간다.</summary>
    public static string WritePasted(byte[] png, string folder, DateTime when)
    {
        Directory.CreateDirectory(folder);
        var path = FreePath(folder, $"붙여넣기 {when:yyyy-MM-dd HHmmss}.png");
        File.WriteAllBytes(path, png);
        return path;
    }
}
