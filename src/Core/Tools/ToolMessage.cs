using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX.Tools;

/// <summary>실행 하나가 떠 있는 도구에 건네는 말 — 명령, 파일, 보낸 파일들, 메모, 편집 여부, 동작, 창 자리.</summary>
public sealed record ToolMessage(string Cmd, string? Path, IReadOnlyList<string>? Paths, string? Note, bool? Edit, string? Frame)
{
    public string? Action { get; init; }

    /// <summary>창만 앞으로 — 아무것도 열지 않는다.</summary>
    public static ToolMessage Activate => new("activate", null, null, null, null, null);

    /// <summary>보내기 묶음으로 온 파일들을 연다.</summary>
    public static ToolMessage Send(IReadOnlyList<string>? words) => new("open", null, words ?? [], null, null, null);

    [JsonIgnore]
    public bool IsSend => Cmd == "open" && Paths is not null;

    /// <summary>파이프로 건너가는 한 줄(JSON).</summary>
    public string Write() => JsonSerializer.Serialize(this);

    /// <summary>한 줄을 읽는다 — 알아볼 수 없으면 null.</summary>
    public static ToolMessage? Read(string? line)
    {
        try { return line is null ? null : JsonSerializer.Deserialize<ToolMessage>(line) is { Cmd: not null } m ? m : null; }
        catch (JsonException) { return null; }
    }
}
