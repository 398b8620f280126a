namespace EVRARO.Shot;

/// <summary>점 아래의 요소 고르기 · 묶음의 테두리 · 손떨림 보정 · 굵기 단계</summary>
public static class ShotPick
{
    /// <summary>at 에 걸린 맨 위 요소 · 숨은 것은 건너뛰고, 고른 요소는 안쪽 어디든 걸리며, 담긴 요소는 담은 요소로 돌린다</summary>
    public static ShotElement? At(ShotScene scene, Vec2 at, double slack, IReadOnlySet<string> selection)
    {
        for (var i = scene.Elements.Length - 1; i >= 0; i--)
        {
            var e = scene.Elements[i];
            if (e.Hidden || !ShotGeometry.Hit(e, at, slack, selection.Contains(e.Id))) continue;
            return e.ContainerId is { } owner && scene.Find(owner) is { } container ? container : e;
        }
        return null;
    }

    /// <summary>e 와 같은 가장 바깥 묶음에 든 요소 id · 묶음이 없으면 e 하나</summary>
    public static HashSet<string> GroupOf(ShotScene scene, ShotElement e)
        => e.GroupIds.IsDefaultOrEmpty ? [e.Id]
            : [.. scene.Elements.Where(x => !x.GroupIds.IsDefaultOrEmpty && x.GroupIds[^1] == e.GroupIds[^1]).Select(x => x.Id)];

    /// <summary>요소들을 감싸는 테두리 · 없으면 null</summary>
    public static Box? BoundsOf(IEnumerable<ShotElement> elements)
    {
        Box? all = null;
        foreach (var e in elements)
        {
            var b = ShotGeometry.Bounds(e);
            all = all is { } a ? a.Union(b) : b;
        }
        return all;
    }

    /// <summary>상자 안에 온전히 든 요소 · 끌어 고르기</summary>
    public static IEnumerable<ShotElement> Inside(ShotScene scene, Box area)
        => scene.Elements.Where(e => !e.Hidden && !e.Locked && e.ContainerId is null && ShotGeometry.Bounds(e) is var b
            && b.X >= area.X && b.Y >= area.Y && b.Right <= area.Right && b.Bottom <= area.Bottom);

    /// <summary>손떨림 보정 · amount 0..100 만큼 앞 점 쪽으로 당긴다(끝점은 그대로)</summary>
    public static List<Vec2> Smooth(IReadOnlyList<Vec2> points, int amount)
    {
        var keep = 1 - Math.Clamp(amount, 0, 100) / 125.0;
        var result = new List<Vec2>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            result.Add(i == 0 || i == points.Count - 1 ? p
                : new Vec2(result[i - 1].X + (p.X - result[i - 1].X) * keep, result[i - 1].Y + (p.Y - result[i - 1].Y) * keep));
        }
        return result;
    }

    /// <summary>그려지는 선의 점 · 연필·그리기 선은 제 손떨림 보정만큼 당기고, 나머지는 그대로</summary>
    public static IReadOnlyList<Vec2> Drawn(ShotElement e) => e.Kind is ShotKind.Pencil or ShotKind.Draw ? Smooth(e.Points, e.Style.Smoothing) : e.Points;

    /// <summary>굵기 단계의 화면 굵기 · 아주 굵게는 연필에만</summary>
    public static double LevelWidth(ShotStrokeLevel level) => level switch
    {
        ShotStrokeLevel.Thin => 2,
        ShotStrokeLevel.Regular => 4,
        ShotStrokeLevel.Bold => 6,
        _ => 16,
    };

    /// <summary>굵기에 가장 가까운 단계</summary>
    public static ShotStrokeLevel NearestLevel(double width, bool pencil)
        => Enum.GetValues<ShotStrokeLevel>().Where(l => pencil || l != ShotStrokeLevel.ExtraBold)
            .MinBy(l => Math.Abs(LevelWidth(l) - width));

    /// <summary>선 끝을 45° 단위로 맞춘다</summary>
    public static Vec2 Snap45(Vec2 from, Vec2 to)
    {
        var d = to - from;
        var angle = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        var (sin, cos) = Math.SinCos(angle);
        return new Vec2(from.X + cos * d.Length, from.Y + sin * d.Length);
    }

    /// <summary>꺾은 선 · 가로로 먼저 가다가 가운데에서 꺾는다</summary>
    public static Vec2[] Elbow(Vec2 from, Vec2 to)
    {
        var mid = (from.X + to.X) / 2;
        return [from, new(mid, from.Y), new(mid, to.Y), to];
    }
}
