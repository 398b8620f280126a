using System.Collections.Immutable;

namespace EVRARO.Shot;

/// <summary>장면을 고치는 낱낱의 편집 — 언제나 새 장면을 돌려줍니다.</summary>
public static class ShotEdits
{
    /// <summary>그림 파일을 담고 box 자리에 그림 요소를 맨 위로 놓습니다.</summary>
    public static (ShotScene Scene, string Id) AddImage(ShotScene scene, ShotImageFile file, Box box)
    {
        if (box.Width <= 0 || box.Height <= 0) throw new ArgumentException("그림의 크기가 없습니다");
        var (next, id) = scene.TakeId();
        var image = new ShotElement { Id = id, Kind = ShotKind.Image, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, FileId = file.Id };
        return (next with { Files = next.Files.SetItem(file.Id, file), Elements = next.Elements.Add(image) }, id);
    }

    /// <summary>같은 Id 의 요소를 새 것으로 바꿉니다.</summary>
    public static ShotScene Replace(ShotScene scene, IEnumerable<ShotElement> elements)
    {
        var by = elements.ToDictionary(e => e.Id);
        return by.Count == 0 ? scene : scene with { Elements = [.. scene.Elements.Select(e => by.GetValueOrDefault(e.Id) ?? e)] };
    }

    /// <summary>바탕 그림을 맨 아래 그림 요소로 옮기고, 바탕은 같은 크기의 빈 그림(blank)으로 둡니다.</summary>
    public static (ShotScene Scene, string? Id) BaseToLayer(ShotScene scene, byte[]? basePng, byte[] blank)
    {
        var png = scene.BaseOverride?.Bytes ?? basePng;
        if (png is null || scene.IsBoard || scene.BaseCleared) return (scene, null);
        var file = ShotImageFile.Create(png, "image/png", scene.BaseWidth, scene.BaseHeight);
        var (next, id) = AddImage(scene, file, new(0, 0, scene.BaseWidth, scene.BaseHeight));
        next = MoveBefore(next, [id], scene.Elements.FirstOrDefault(e => e.ContainerId is null)?.Id);
        next = Replace(next, [next.Find(id)! with { Adjustments = scene.BaseAdjustments }]);   // 바탕의 조정 레이어도 그림을 따라갑니다
        return (next with { BaseOverride = ShotImageFile.Create(blank, "image/png", scene.BaseWidth, scene.BaseHeight), BaseCleared = true, BaseMask = null, BaseAdjustments = [] }, id);
    }

    /// <summary>요소와 그 안에 든 요소를 지웁니다. 아무도 쓰지 않게 된 그림 파일도 뺍니다.</summary>
    public static ShotScene Remove(ShotScene scene, IEnumerable<string> ids)
    {
        var gone = ids.ToHashSet();
        if (gone.Count == 0) return scene;
        var kept = scene.Elements.Where(e => !gone.Contains(e.Id) && !(e.ContainerId is { } c && gone.Contains(c))).ToImmutableArray();
        if (kept.Length == scene.Elements.Length) return scene;
        var used = kept.Select(e => e.FileId).OfType<string>().ToHashSet();
        return scene with { Elements = kept, Files = scene.Files.RemoveRange(scene.Files.Keys.Where(k => !used.Contains(k))) };
    }

    /// <summary>moving 을 차례 그대로 before 바로 밑으로 옮깁니다(before 가 없으면 맨 위로).</summary>
    public static ShotScene MoveBefore(ShotScene scene, IEnumerable<string> moving, string? before)
    {
        var set = moving.ToHashSet();
        var moved = scene.Elements.Where(e => set.Contains(e.Id)).ToList();
        if (moved.Count == 0) return scene;
        var rest = scene.Elements.Where(e => !set.Contains(e.Id)).ToList();
        var at = before is null ? -1 : rest.FindIndex(e => e.Id == before);
        rest.InsertRange(at < 0 ? rest.Count : at, moved);
        return scene with { Elements = [.. rest] };
    }

    /// <summary>고른 요소(와 그 안에 든 요소)의 꾸밈을 바꿉니다. only 가 있으면 그에 맞는 것만.</summary>
    public static ShotScene Restyle(ShotScene scene, IEnumerable<string> ids, Func<ShotStyle, ShotStyle> change, Func<ShotElement, bool>? only)
    {
        var set = ids.ToHashSet();
        var changed = scene.Elements
            .Where(e => (set.Contains(e.Id) || e.ContainerId is { } c && set.Contains(c)) && (only is null || only(e)))
            .Select(e => e with { Style = change(e.Style) })
            .ToList();
        return Replace(scene, changed);
    }

    /// <summary>모두 숨었으면 보이고, 아니면 모두 숨깁니다.</summary>
    public static ShotScene ToggleHidden(ShotScene scene, IEnumerable<string> ids)
    {
        var list = Pick(scene, ids);
        var hide = !list.All(e => e.Hidden);
        return Replace(scene, list.Select(e => e with { Hidden = hide }));
    }

    /// <summary>하나라도 잠겼으면 모두 풀고, 아니면 모두 잠급니다.</summary>
    public static ShotScene ToggleLock(ShotScene scene, IEnumerable<string> ids)
    {
        var list = Pick(scene, ids);
        var locked = !list.Any(e => e.Locked);
        return Replace(scene, list.Select(e => e with { Locked = locked }));
    }

    static List<ShotElement> Pick(ShotScene scene, IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        return scene.Elements.Where(e => set.Contains(e.Id)).ToList();
    }
}

/// <summary>레이어 — 같은 레이어 이름(Layer, 없으면 Id)을 지닌 요소들. 담긴 요소는 담은 요소의 레이어를 따릅니다.</summary>
public static class ShotLayers
{
    /// <summary>요소 id → 레이어 이름.</summary>
    public static Dictionary<string, string> Keys(ShotScene scene)
    {
        var roots = scene.Elements.Where(e => e.ContainerId is null).ToDictionary(e => e.Id, e => e.Layer ?? e.Id);
        var keys = new Dictionary<string, string>(roots);
        foreach (var e in scene.Elements.Where(e => e.ContainerId is not null))
            keys[e.Id] = roots.GetValueOrDefault(e.ContainerId!) ?? e.Layer ?? e.Id;
        return keys;
    }

    /// <summary>레이어를 위에서부터 — 저마다 담기지 않은 요소를 그리는 차례로.</summary>
    public static List<(string Name, List<ShotElement> Members)> List(ShotScene scene)
    {
        var layers = new Dictionary<string, (int Top, List<ShotElement> Members)>();
        var i = 0;
        foreach (var e in scene.Elements)
        {
            i++;
            if (e.ContainerId is not null) continue;
            var key = e.Layer ?? e.Id;
            if (!layers.TryGetValue(key, out var layer)) layers[key] = layer = (i, []);
            layer.Members.Add(e);
            layers[key] = (i, layer.Members);
        }
        return [.. layers.OrderByDescending(l => l.Value.Top).Select(l => (l.Key, l.Value.Members))];
    }

    /// <summary>레이어 이름들에 든 모든 요소의 id.</summary>
    public static HashSet<string> Members(ShotScene scene, IEnumerable<string> names)
    {
        var set = names.ToHashSet();
        return [.. Keys(scene).Where(k => set.Contains(k.Value)).Select(k => k.Key)];
    }

    /// <summary>요소들이 든 레이어의 모든 요소 id.</summary>
    public static HashSet<string> Expand(ShotScene scene, IEnumerable<string> ids)
    {
        var keys = Keys(scene);
        return Members(scene, ids.Where(keys.ContainsKey).Select(id => keys[id]));
    }

    /// <summary>sources 레이어를 into 레이어(아래)에 합칩니다 — 합친 것은 into 바로 위에 놓입니다.</summary>
    public static ShotScene Merge(ShotScene scene, HashSet<string> sources, string into) => Join(scene, sources, into, up: false);

    /// <summary>sources 레이어를 into 레이어(위)에 합칩니다 — 합친 것은 into 바로 밑에 놓입니다.</summary>
    public static ShotScene MergeUp(ShotScene scene, HashSet<string> sources, string into) => Join(scene, sources, into, up: true);

    static ShotScene Join(ShotScene scene, HashSet<string> sources, string into, bool up)
    {
        var moving = Members(scene, sources.Where(s => s != into));
        var target = Members(scene, [into]);
        if (moving.Count == 0 || target.Count == 0) return scene;
        var renamed = scene with
        {
            Elements = [.. scene.Elements.Select(e => moving.Contains(e.Id) && e.ContainerId is null ? e with { Layer = into } : e)],
        };
        var order = renamed.Elements.Select(e => e.Id).ToList();
        var anchor = up ? order.First(target.Contains) : order.FindLast(target.Contains);
        var movedList = renamed.Elements.Where(e => moving.Contains(e.Id)).ToList();
        var rest = renamed.Elements.Where(e => !moving.Contains(e.Id)).ToList();
        var at = rest.FindIndex(e => e.Id == anchor) + (up ? 0 : 1);
        if (!up) while (at < rest.Count && rest[at].ContainerId is { } c && target.Contains(c)) at++;
        rest.InsertRange(at, movedList);
        return renamed with { Elements = [.. rest] };
    }

    /// <summary>고른 것이 한 레이어에 들고 그 밑에 레이어가 있으며 둘 다 합칠 수 있으면 (위, 아래) 이름.</summary>
    public static (string Over, string Under)? MergeDownPair(ShotScene scene, IReadOnlySet<string> selection)
    {
        if (selection.Count == 0) return null;
        var rows = List(scene);
        var hit = rows.FindAll(r => r.Members.Any(m => selection.Contains(m.Id)));
        if (hit.Count != 1) return null;
        var i = rows.IndexOf(hit[0]);
        return i + 1 < rows.Count && Mergeable(rows[i].Members) && Mergeable(rows[i + 1].Members) ? (rows[i].Name, rows[i + 1].Name) : null;
    }

    static bool Mergeable(List<ShotElement> members) => !members.All(m => m.Hidden) && !members.Any(m => m.Locked);
}
