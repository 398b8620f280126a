using System.IO;
using System.Collections.Immutable;

namespace EVRARO.Shot;

/// <summary>열린 작도 하나 — 장면, 되돌리기·다시 하기, 고른 것, 저장 상태.</summary>
public sealed class ShotSession(ShotScene scene, byte[]? basePng, string? path)
{
    readonly Stack<(ShotScene Scene, ImmutableHashSet<string> Selection)> _undo = new(), _redo = new();
    (ShotScene Scene, ImmutableHashSet<string> Selection)? _pending;
    ShotScene _saved = scene;

    /// <summary>그림을 놓을 때마다 틀을 바탕과 모든 그림에 맞출지.</summary>
    public static bool AutoFrame { get; set; }

    public ShotScene Scene { get; private set; } = scene;
    /// <summary>손대지 않은 바탕 그림(PNG).</summary>
    public byte[]? BasePng { get; } = basePng;
    public string? Path { get; set; } = path;
    /// <summary>마지막으로 읽거나 쓴 때의 파일 (길이, 고친 시각).</summary>
    public (long, DateTime)? DiskStamp { get; set; }
    public ImmutableHashSet<string> Selection { get; private set; } = [];
    /// <summary>마지막으로 고른 레이어들 — 아무것도 고르지 않았을 때 밝혀 둡니다.</summary>
    public IReadOnlySet<string>? ActiveLayers { get; private set; }
    /// <summary>다음에 그린 요소가 들어갈 새 레이어 자리. 없으면 null.</summary>
    public LayerSlot? NewLayer { get; set; }
    /// <summary>그림 자르기 단계.</summary>
    public ImageCrop.State Image { get; set; }

    public bool Dirty => !ReferenceEquals(Scene, _saved);
    public bool CanUndo => _undo.Count > 0 || _pending is { } p && !ReferenceEquals(p.Scene, Scene);
    public bool CanRedo => _redo.Count > 0;
    /// <summary>되돌릴 것이나 다시 할 것이 남았는지.</summary>
    public bool HasSceneSteps => CanUndo || CanRedo;
    public bool CanMergeDown => ShotLayers.MergeDownPair(Scene, Selection) is not null;
    public IReadOnlyList<ShotElement> Selected => [.. Scene.Elements.Where(e => Selection.Contains(e.Id))];

    public event Action<ShotChange>? Changed;

    /// <summary>편집 하나를 적용합니다. Live·Pending 은 Commit 까지 한 걸음으로 모입니다. select 가 있으면 그것을 고릅니다.</summary>
    public void Do(Func<ShotScene, ShotScene> edit, ShotCapture capture = ShotCapture.Step, IEnumerable<string>? select = null)
    {
        var before = Scene;
        var next = edit(before);
        if (capture == ShotCapture.Step)
        {
            Commit();
            if (ReferenceEquals(next, before)) return;
            _undo.Push((before, Selection));
            _redo.Clear();
        }
        else
        {
            if (ReferenceEquals(next, before)) return;
            _pending ??= (before, Selection);
        }
        Scene = next;
        Selection = Trim(select ?? Selection);
        Changed?.Invoke(new(before, next));
    }

    /// <summary>모아 둔 Live·Pending 편집을 되돌리기 한 걸음으로 굳힙니다.</summary>
    public void Commit()
    {
        if (_pending is not { } p) return;
        _pending = null;
        if (ReferenceEquals(p.Scene, Scene)) return;
        _undo.Push(p);
        _redo.Clear();
        Changed?.Invoke(new(Scene, Scene));
    }

    public void Undo() => Step(_undo, _redo);
    public void Redo() => Step(_redo, _undo);

    void Step(Stack<(ShotScene, ImmutableHashSet<string>)> from, Stack<(ShotScene, ImmutableHashSet<string>)> to)
    {
        Commit();
        if (from.Count == 0) return;
        var before = Scene;
        to.Push((Scene, Selection));
        (Scene, var selection) = from.Pop();
        Selection = Trim(selection);
        Changed?.Invoke(new(before, Scene));
    }

    /// <summary>고른 것을 바꿉니다 — 장면에 없는 id 는 뺍니다.</summary>
    public void Select(IEnumerable<string> ids)
    {
        var next = Trim(ids);
        if (next.SetEquals(Selection)) return;
        Selection = next;
        if (next.Count > 0) ActiveLayers = next;
        Changed?.Invoke(new(Scene, Scene));
    }

    /// <summary>지금 장면을 저장한 것으로 둡니다.</summary>
    public void MarkSaved()
    {
        _saved = Scene;
        Changed?.Invoke(new(Scene, Scene));
    }

    /// <summary>고른 레이어를 바로 위에 복제하고 복제본을 고릅니다.</summary>
    public void DuplicateLayer()
    {
        var rows = ShotLayers.Expand(Scene, Selection);
        if (rows.Count == 0) return;
        List<string> made = [];
        Do(scene =>
        {
            var keys = ShotLayers.Keys(scene);
            var map = new Dictionary<string, string>();
            var layers = new Dictionary<string, string>();
            var next = scene;
            foreach (var e in scene.Elements.Where(e => rows.Contains(e.Id)))
            {
                (next, map[e.Id]) = next.TakeId();
                layers.TryAdd(keys[e.Id], map[e.Id]);
            }
            var copies = scene.Elements.Where(e => rows.Contains(e.Id)).Select(e => e with
            {
                Id = map[e.Id],
                Layer = e.ContainerId is null ? layers[keys[e.Id]] : null,
                ContainerId = e.ContainerId is { } c ? map.GetValueOrDefault(c) ?? c : null,
            }).ToList();
            made = [.. copies.Select(c => c.Id)];
            var top = scene.Elements.Select(e => e.Id).ToList().FindLastIndex(rows.Contains);
            return next with { Elements = next.Elements.InsertRange(top + 1, copies) };
        });
        Select(made);
    }

    /// <summary>고른 레이어를 지웁니다.</summary>
    public void RemoveLayer()
    {
        var rows = ShotLayers.Expand(Scene, Selection);
        if (rows.Count > 0) Do(scene => ShotEdits.Remove(scene, rows), ShotCapture.Step, []);
    }

    /// <summary>고른 레이어들을 새 그룹으로 묶습니다(가장 바깥 그룹이 됩니다).</summary>
    public void GroupLayers()
    {
        var rows = ShotLayers.Expand(Scene, Selection);
        if (rows.Count == 0) return;
        Do(scene => (scene with
        {
            Elements = [.. scene.Elements.Select(e => rows.Contains(e.Id) && e.ContainerId is null ? e with { GroupIds = e.GroupIds.Add("g" + scene.NextGroup) } : e)],
        }) with { NextGroup = scene.NextGroup + 1 });
    }

    /// <summary>고른 레이어의 가장 바깥 그룹을 풉니다.</summary>
    public void UngroupLayers()
    {
        var groups = Scene.Elements.Where(e => Selection.Contains(e.Id) && !e.GroupIds.IsDefaultOrEmpty).Select(e => e.GroupIds[^1]).ToHashSet();
        if (groups.Count == 0) return;
        Do(scene => scene with
        {
            Elements = [.. scene.Elements.Select(e => !e.GroupIds.IsDefaultOrEmpty && groups.Contains(e.GroupIds[^1]) ? e with { GroupIds = e.GroupIds.RemoveAt(e.GroupIds.Length - 1) } : e)],
        });
    }

    /// <summary>path 에 써도 되면 path, 마지막으로 읽은 뒤 밖에서 바뀌었으면 그 옆의 사본 이름.</summary>
    public string WriteTarget(string path) =>
        DiskStamp is { } known && File.Exists(path) && ShotFile.Stamp(path) != known ? ShotFile.FreeName(path, " 사본") : path;

    ImmutableHashSet<string> Trim(IEnumerable<string> ids)
    {
        var all = Scene.Elements.Select(e => e.Id).ToHashSet();
        return [.. ids.Where(all.Contains)];
    }
}
