/*
 * Gathers picture and video addresses that a browser drops or copies, and saves them into a
 * folder. Parse takes img sources from the HTML, plus the first text line. That line goes to the
 * front of the images if it looks like a picture; otherwise it becomes the page when no image was
 * found or it is a YouTube link. SaveImageAsync fetches only the first image through Fetch and
 * names the file by its leading bytes. FetchVideoAsync runs the yt-dlp that YtDlp finds.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace EVRARO;

/// <summary>브라우저에서 끌어 오거나 복사한 그림·영상 주소.</summary>
public sealed partial class WebDrop(IReadOnlyList<string> images, string? page)
{
    /// <summary>
    /// Static, so every download shares one client.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static readonly string[] PictureExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];

    /// <summary>실려 온 그림 — 파일 주소, data: 주소, http(s) 주소.</summary>
    public IReadOnlyList<string> Images { get; } = images;
    /// <summary>영상으로 받을 쪽 주소(있으면).</summary>
    public string? Page { get; } = page;

    /// <summary>끌어 온 주소 글과 HTML 조각에서 그림·영상 주소를 골라낸다 — 아무것도 없으면 null.</summary>
    public static WebDrop? Parse(string? text, string? html)
    {
        // Only quoted src attributes of img tags match; entities such as &amp; are decoded before
        // Fetchable keeps data:image, http(s) and file addresses.
        var images = Regex.Matches(html ?? "", "<img[^>]+?src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase)
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).Where(Fetchable).ToList();
        var url = text?.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        string? page = null;
        if (url != null && Fetchable(url))
        {
            // new Uri cannot throw here, because data:image addresses short-circuit before it and
            // all others already passed TryCreate. AbsolutePath leaves out the query, so
            // "a.jpg?w=1" still counts as a picture.
            var picture = url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || PictureExtensions.Contains(Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant());
            // Put first so the dropped address wins when SaveImageAsync takes the first image.
            if (picture) images.Insert(0, url);
            else if (images.Count == 0 || YouTubeId(url) != null) page = url;
        }
        return images.Count == 0 && page == null ? null : new WebDrop(images, page);
    }

    private static bool Fetchable(string url) =>
        url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
        || Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme is "http" or "https" || uri.IsFile);

    /// <summary>첫 그림을 받아 폴더에 쓰고 경로를 돌려준다. 이름은 주소의 파일 이름, 없으면 받은 시각.</summary>
    public async Task<string> SaveImageAsync(string folder, CancellationToken token)
    {
        var source = Images.FirstOrDefault() ?? throw new IOException("받을 그림이 없습니다");
        var (bytes, name) = await Fetch(source, token);
        // The extension comes from the bytes, not the address, so JPEG data behind a .png address
        // is saved as .jpg.
        var ext = Extension(bytes) ?? throw new IOException("그림 파일이 아닙니다");
        // A data: source has no name, so its stem is empty and falls back to the time.
        var stem = new string(Path.GetFileNameWithoutExtension(name ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (stem.Length == 0) stem = $"웹 그림 {DateTime.Now:yyyy-MM-dd HHmmss}";
        Directory.CreateDirectory(folder);
        // The stem is cut to 80 characters before FreePath adds " (2)", " (3)" when the name is
        // taken.
        var path = LibraryFiles.FreePath(folder, stem[..Math.Min(stem.Length, 80)] + ext);
        await File.WriteAllBytesAsync(path, bytes, token);
        return path;
    }

    private static async Task<(byte[] Bytes, string? Name)> Fetch(string source, CancellationToken token)
    {
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the first comma is payload; the header before it picks base64 or
            // percent-escaped text.
            var comma = source.IndexOf(',');
            if (comma < 0) throw new IOException("data: 주소가 올바르지 않습니다");
            var body = source[(comma + 1)..];
            try
            {
                return (source[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                    ? Convert.FromBase64String(body) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body)), null);
            }
            catch (FormatException) { throw new IOException("data: 주소가 올바르지 않습니다"); }
        }
        var uri = new Uri(source);
        if (uri.IsFile) return (await File.ReadAllBytesAsync(uri.LocalPath, token), uri.LocalPath);
        // HTTP failures become IOException, so callers see the same type as for a bad data:
        // address.
        try { return (await Http.GetByteArrayAsync(uri, token), Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath))); }
        catch (HttpRequestException ex) { throw new IOException(ex.Message, ex); } // 앞말("그림을 받지 못했습니다")은 상태 줄이 붙인다
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested) { throw new IOException("응답이 없습니다", ex); } // 사람이 그만둔 것이 아니다(시간 초과)
    }

    /// <summary>앞 바이트로 가려낸 그림 확장자 — 그림이 아니면 null.</summary>
    public static string? Extension(byte[] b) => b switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => ".png",
        [0xFF, 0xD8, ..] => ".jpg",
        [0x47, 0x49, 0x46, 0x38, ..] => ".gif",
        [0x42, 0x4D, ..] => ".bmp",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => ".webp",
        _ => null,
    };

    /// <summary>yt-dlp 로 영상을 폴더에 받고 경로를 돌려준다 — 진행은 0~100.</summary>
    public static async Task<string> FetchVideoAsync(string page, string folder, IProgress<double>? progress, CancellationToken token)
    {
        var exe = YtDlp() ?? throw new IOException("영상을 받으려면 yt-dlp 가 있어야 합니다");
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // --print after_move:filepath makes yt-dlp print the final path, which the loop below
        // picks out as a line naming an existing file.
        foreach (var arg in new[] { "--encoding", "utf-8", "--newline", "--progress", "--no-playlist", "-P", folder, "-o", "%(title).80s.%(ext)s", "--print", "after_move:filepath", page })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new IOException("yt-dlp 를 띄우지 못했습니다");
        // Cancelling kills the process tree, which ends the read loop;
        // ThrowIfCancellationRequested below then reports it.
        using var stop = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Stderr is read alongside stdout so neither pipe can fill up and stall the process.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        string? path = null;
        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
        {
            var match = Regex.Match(line, @"\[download\]\s+([\d.]+)%");
            // Parsed with the invariant culture so "45.3" means 45.3 in any locale.
            if (match.Success) progress?.Report(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
            else if (File.Exists(line.Trim())) path = line.Trim();
        }
        await process.WaitForExitAsync(CancellationToken.None);
        token.ThrowIfCancellationRequested();
        // The last non-empty stderr line becomes the message, or the exit code if there is none.
        if (process.ExitCode != 0 || path is null)
            throw new IOException((await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? $"yt-dlp 종료 코드 {process.ExitCode}");
        return path;
    }

    /// <summary>YouTube 주소의 11자 영상 id — 아니면 null.</summary>
    public static string? YouTubeId(string page) =>
        Regex.Match(page, @"(?:youtube\.com/(?:watch\?(?:[^#]*&)?v=|shorts/|embed/|live/)|youtu\.be/)([A-Za-z0-9_-]{11})") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>프로그램 폴더나 PATH 에 있는 yt-dlp — 없으면 null.</summary>
    public static string? YtDlp()
    {
        var name = OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";
        // The program folder is tried first, then each PATH entry in order.
        return new[] { AppContext.BaseDirectory }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(dir => Path.Combine(dir.Trim(), name)).FirstOrDefault(File.Exists);
    }
}
