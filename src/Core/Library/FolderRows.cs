using System.IO;

namespace EVRARO;

/// <summary>목록 트리의 한 줄 — 폴더(File 이 null) 또는 그 폴더의 파일.</summary>
/// <param name="Depth">들여쓰기 단계 — 뿌리 0.</param>
/// <param name="Open">폴더 줄이 펼쳐져 있다.</param>
/// <param name="HasChildren">폴더 줄 아래에 보일 것이 있다.</param>
public sealed record FolderRow(FolderNode Node, int Depth, bool Open, bool HasChildren, FileInfo? File);

/// <summary>폴더 나무를 목록 트리의 줄로 펴고, 손으로 놓은 순서를 다룬다.</summary>
public static class FolderRows
{
    /// <summary>파일이 없는 폴더의 빈 목록.</summary>
    public static List<FileInfo> Empty { get; } = [];

    /// <summary>
    /// 뿌리 줄, 그리고 열린 폴더마다 아래 폴더 줄과 파일 줄을 차례로 — 닫힌 폴더의 속은 건너뛴다.
    /// compare 가 null 이면 손으로 놓은 순서를 따른다.
    /// </summary>
    public static List<FolderRow> Flatten(FolderNode tree, LibraryState state, Func<FolderNode, List<FileInfo>> files,
        TreeViewOptions view, Comparison<FileInfo>? compare)
    {
        var rows = new List<FolderRow>();
        void Add(FolderNode node, bool open)
        {
            var own = files(node);
            rows.Add(new FolderRow(node, node.Depth, open, node.Children.Count > 0 || own.Count > 0, null));
            if (!open) return;
            foreach (var child in view.Descending && view.Sort == TreeSort.Name ? Enumerable.Reverse(node.Children) : node.Children)
                Add(child, state.IsOpen(child.Relative));
            var sorted = own.ToList();
            sorted.Sort(compare ?? HandOrder(node, state));
            rows.AddRange(sorted.Select(f => new FolderRow(node, node.Depth + 1, false, false, f)));
        }
        Add(tree, true);
        return rows;
    }

    /// <summary>
    /// 펼치기 사슬 — 뿌리 아래에서 가장 최근 파일이 든 폴더를 따라 끝까지 내려간다.
    /// </summary>
    public static List<FolderNode> FoldChain(FolderNode tree, LibraryState state, Func<FolderNode, List<FileInfo>> files, TreeViewOptions view)
    {
        var latest = new Dictionary<FolderNode, DateTime>();
        DateTime Latest(FolderNode node)
        {
            if (latest.TryGetValue(node, out var known)) return known;
            var own = files(node).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            return latest[node] = node.Children.Select(Latest).Append(own).Max();
        }
        var chain = new List<FolderNode>();
        for (var node = tree; node.Children.Count > 0;)
        {
            node = node.Children.MaxBy(Latest)!;
            chain.Add(node);
        }
        return chain;
    }

    /// <summary>폴더가 손으로 놓은 순서 — 순서에 없는 파일은 뒤에 이름순으로.</summary>
    public static Comparison<FileInfo> HandOrder(FolderNode node, LibraryState state)
    {
        var order = state.OrderOf(node.Relative) ?? [];
        int Index(FileInfo f)
        {
            for (var i = 0; i < order.Count; i++)
                if (order[i].Equals(f.Name, StringComparison.OrdinalIgnoreCase)) return i;
            return int.MaxValue;
        }
        return (a, b) =>
        {
            var diff = Index(a).CompareTo(Index(b));
            return diff != 0 ? diff : NaturalComparer.Instance.Compare(a.Name, b.Name);
        };
    }

    /// <summary>
    /// names 를 dir 의 손 순서에서 anchor 앞(after 면 뒤)에 놓는다 — anchor 가 비었거나 없으면 끝에.
    /// 순서가 아직 없으면 children(지금 파일들)의 보이는 순서로 시작한다.
    /// </summary>
    public static void Place(FolderNode dir, LibraryState state, IReadOnlyList<string?> names, string? anchor, bool after, List<FileInfo>? children)
    {
        var placed = names.OfType<string>().ToList();
        var order = state.OrderOf(dir.Relative)?.ToList() ?? [];
        if (children is not null)
        {
            var sorted = children.ToList();
            sorted.Sort(HandOrder(dir, state));
            order.AddRange(sorted.Select(f => f.Name).Where(n => !order.Contains(n, StringComparer.OrdinalIgnoreCase)));
        }
        order.RemoveAll(n => placed.Contains(n, StringComparer.OrdinalIgnoreCase));
        var at = string.IsNullOrEmpty(anchor) ? -1 : order.FindIndex(n => n.Equals(anchor, StringComparison.OrdinalIgnoreCase));
        order.InsertRange(at < 0 ? order.Count : after ? at + 1 : at, placed);
        state.SetOrder(dir.Relative, order);
    }
}
