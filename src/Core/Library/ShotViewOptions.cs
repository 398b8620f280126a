using System.Globalization;

namespace AX.Shot;

/// <summary>보기 모양 — 타일(벽돌), 목록, 칼럼. Library·Gallery·Grid 는 타일의 다른 이름이다.</summary>
public enum ShotViewMode { Tiles, List, Columns, Library = Tiles, Gallery = Tiles, Grid = Tiles }

/// <summary>정렬 기준.</summary>
public enum ShotSortKey { Written, Name, Bytes, Pixels, Rating, Kind, Ratio, AspectGroup }

/// <summary>영상 칸의 재생 — 끔, 마우스를 올린 것만, 보이는 것 모두.</summary>
public enum ShotPlayMode { Off, Hover, Always }

/// <summary>
/// 갤러리·탐색기의 보기 설정 — 설정 글(mode=tiles;size=180;…)로 읽고 쓴다.
/// 모르는 열쇠나 망가진 값은 그 항목만 기본값으로 둔다.
/// </summary>
public sealed record ShotViewOptions
{
    /// <summary>종류 이름 — 그림, 영상, 캔버스.</summary>
    public static IReadOnlyList<string> KindNames { get; } = ["image", "video", "canvas"];
    /// <summary>설명 줄에 넣을 수 있는 것 — 해상도(재생 시간), 용량, 형식.</summary>
    private static readonly string[] FieldNames = ["size", "bytes", "format"];
    public static ShotViewOptions Defaults { get; } = new();

    public const double TileMin = 96, TileMax = 360, RowMin = 28, RowMax = 128;

    public ShotViewMode Mode { get; init; }
    /// <summary>타일 폭.</summary>
    public double TileSize { get; init; } = 180;
    /// <summary>목록 줄 높이.</summary>
    public double RowSize { get; init; } = 64;
    public IReadOnlySet<string> Kinds { get; init; } = new HashSet<string>(KindNames);
    public int MinRating { get; init; }
    public ShotSortKey Sort { get; init; }
    public bool Descending { get; init; } = true;
    /// <summary>설명 — "detail" 또는 "none"(썸네일만).</summary>
    public string Info { get; set; } = "detail";
    public IReadOnlySet<string> InfoFields { get; init; } = new HashSet<string>(FieldNames);
    /// <summary>칼럼 보기에서 숨긴 열.</summary>
    public IReadOnlySet<string> Hidden { get; init; } = new HashSet<string>();
    /// <summary>하위 폴더까지 모아 보기.</summary>
    public bool Deep { get; init; }
    public ShotPlayMode Play { get; init; } = ShotPlayMode.Hover;
    /// <summary>타일을 16:9 모눈에 맞춘다 — 끄면 벽돌 쌓기.</summary>
    public bool Grid { get; init; }

    /// <summary>크기를 바꿀 수 있는 모양 — 칼럼은 못 바꾼다.</summary>
    public bool Sizable => Mode != ShotViewMode.Columns;

    /// <summary>지금 모양의 크기 범위와 값.</summary>
    public (double Min, double Max, double Value) SizeRange => Mode switch
    {
        ShotViewMode.Tiles => (TileMin, TileMax, TileSize),
        ShotViewMode.List => (RowMin, RowMax, RowSize),
        _ => (RowMin, RowMin, RowMin),
    };

    /// <summary>지금 모양의 크기를 바꾼다 — 범위로 자른다.</summary>
    public ShotViewOptions WithSize(double size) => Mode switch
    {
        ShotViewMode.Tiles => this with { TileSize = Math.Clamp(size, TileMin, TileMax) },
        ShotViewMode.List => this with { RowSize = Math.Clamp(size, RowMin, RowMax) },
        _ => this,
    };

    /// <summary>종류 하나를 켜고 끈다 — 마지막 하나는 끄지 않는다.</summary>
    public ShotViewOptions ToggleKind(string kind, bool on)
    {
        var kinds = new HashSet<string>(Kinds);
        if (on) kinds.Add(kind); else kinds.Remove(kind);
        return kinds.Count == 0 ? this : this with { Kinds = kinds };
    }

    /// <summary>정렬 기준을 고른다 — 같은 기준이면 방향을 뒤집고, 새 기준은 이름·종류만 오름차순으로 시작한다.</summary>
    public ShotViewOptions SortBy(ShotSortKey key) => key == Sort
        ? this with { Descending = !Descending }
        : this with { Sort = key, Descending = key is not (ShotSortKey.Name or ShotSortKey.Kind) };

    /// <summary>칸의 설명 한 줄 — 고른 것만 " · " 로 잇는다. 썸네일만이면 빈 줄.</summary>
    public string InfoLine(string size, string bytes, string format) => Info == "none" ? ""
        : string.Join(" · ", new[] { ("size", size), ("bytes", bytes), ("format", format) }
            .Where(f => f.Item2.Length > 0 && InfoFields.Contains(f.Item1)).Select(f => f.Item2));

    /// <summary>설정 글을 읽는다 — 비었거나 망가진 항목은 기본값(목록 줄 높이는 rowSize).</summary>
    public static ShotViewOptions Parse(string? text, double rowSize)
    {
        var view = new ShotViewOptions { RowSize = Math.Clamp(rowSize, RowMin, RowMax) };
        foreach (var part in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cut = part.IndexOf('=');
            if (cut <= 0) continue;
            var value = part[(cut + 1)..].Trim();
            var number = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : (double?)null;
            HashSet<string> Set() => [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
            view = part[..cut].Trim() switch
            {
                "mode" when Enum.TryParse<ShotViewMode>(value, true, out var mode) && Enum.IsDefined(mode) => view with { Mode = mode },
                "size" when number is { } size => view with { TileSize = Math.Clamp(size, TileMin, TileMax) },
                "rows" when number is { } rows => view with { RowSize = Math.Clamp(rows, RowMin, RowMax) },
                "kinds" when Set().Intersect(KindNames).ToHashSet() is { Count: > 0 } kinds => view with { Kinds = kinds },
                "min" when number is { } min => view with { MinRating = (int)Math.Clamp(min, 0, 5) },
                "sort" when Enum.TryParse<ShotSortKey>(value, true, out var sort) && Enum.IsDefined(sort) => view with { Sort = sort },
                "desc" => view with { Descending = value == "1" },
                "info" when value is "detail" or "none" => view with { Info = value },
                "fields" => view with { InfoFields = Set().Intersect(FieldNames).ToHashSet() },
                "hide" => view with { Hidden = Set() },
                "deep" => view with { Deep = value == "1" },
                "play" when Enum.TryParse<ShotPlayMode>(value, true, out var play) && Enum.IsDefined(play) => view with { Play = play },
                "grid" => view with { Grid = value == "1" },
                _ => view,
            };
        }
        return view;
    }

    /// <summary>설정 글 — Parse 가 그대로 되읽는다.</summary>
    public override string ToString() => string.Join(';',
        "mode=" + Mode switch { ShotViewMode.List => "list", ShotViewMode.Columns => "columns", _ => "tiles" },
        "size=" + TileSize.ToString(CultureInfo.InvariantCulture),
        "rows=" + RowSize.ToString(CultureInfo.InvariantCulture),
        "kinds=" + string.Join(',', KindNames.Where(Kinds.Contains)),
        "min=" + MinRating,
        "sort=" + Sort,
        "desc=" + (Descending ? 1 : 0),
        "info=" + Info,
        "fields=" + string.Join(',', FieldNames.Where(InfoFields.Contains)),
        "hide=" + string.Join(',', Hidden.Order(StringComparer.Ordinal)),
        "deep=" + (Deep ? 1 : 0),
        "play=" + Play.ToString().ToLowerInvariant(),
        "grid=" + (Grid ? 1 : 0));

    /// <summary>같은 설정 글이면 같은 보기.</summary>
    public bool Equals(ShotViewOptions? other) => other is not null && ToString() == other.ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

/// <summary>보기 설정 글에 붙는 영상 훑어보기 켜짐(scrub=1|0) — 없으면 켜짐.</summary>
public static class ScrubSetting
{
    public static string With(string text, bool scrub) => text + ";scrub=" + (scrub ? 1 : 0);

    public static bool Read(string? text) => !(text ?? "").Split(';').Select(p => p.Trim()).Contains("scrub=0");
}
