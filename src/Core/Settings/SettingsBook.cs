using System.IO;
using System.Globalization;
using System.Text.Json;

namespace AX.Base;

/// <summary>JSON 설정 파일 하나 — 없거나 깨진 파일은 기본값으로 읽고, 쓸 때는 통째로 바꿔 씁니다.</summary>
public sealed class SettingsBook<T>(string path) where T : new()
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Path { get; } = path;

    /// <summary>파일이 있는지 — 없으면 처음 켠 것입니다.</summary>
    public bool Exists => File.Exists(Path);

    public T Read()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path), Options) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>임시 파일에 쓴 뒤 바꿔 넣습니다 — 실패하면 IOException 이나 UnauthorizedAccessException 을 던집니다.</summary>
    public void Write(T value) => ShotFile.WriteAtomic(Path, JsonSerializer.SerializeToUtf8Bytes(value, Options), replace: true);

    /// <summary>"x,y,w,h" 꼴의 창 자리를 읽습니다 — 틀렸거나 크기가 없으면 null.</summary>
    public static (double X, double Y, double W, double H)? ParseFrame(string? text)
    {
        var parts = text?.Split(',');
        if (parts is not { Length: 4 }) return null;
        var n = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]) || !double.IsFinite(n[i])) return null;
        return n[2] > 0 && n[3] > 0 ? (n[0], n[1], n[2], n[3]) : null;
    }

    /// <summary>ParseFrame 이 읽는 꼴로 적습니다.</summary>
    public static string FrameText(double x, double y, double w, double h) => string.Create(CultureInfo.InvariantCulture, $"{x},{y},{w},{h}");
}
