/*
 * Builds a folder tree under a root by a recursive walk. Files that pass the listed filter go into
 * one flat Files list and are counted on their folder. Run normalizes the root and creates the
 * root node with an empty relative path. Walk registers each node in the case-insensitive lookup
 * that Find uses. Subfolders are visited in natural name order, and dot-named, hidden and system
 * folders are skipped.
 */
using System.IO;

namespace EVRARO;

/// <summary>저장 폴더를 훑은 결과 — 폴더 나무와 보여 줄 파일. 숨김 폴더와 .axe-thumbs 는 건너뛴다.</summary>
public sealed class LibraryScan
{
    private readonly Dictionary<string, FolderNode> _byRelative = new(StringComparer.OrdinalIgnoreCase);

    private LibraryScan(string root, FolderNode tree)
    {
        Root = root;
        Tree = tree;
    }

    public string Root { get; }
    public FolderNode Tree { get; }
    /// <summary>목록에 드는 모든 파일.</summary>
    public List<FileInfo> Files { get; } = [];

    /// <summary>상대 경로로 폴더를 찾는다 — 없으면 null.</summary>
    public FolderNode? Find(string? relative) => relative is not null && _byRelative.TryGetValue(relative, out var node) ? node : null;

    /// <summary>나무의 모든 폴더 — 위에서 아래로.</summary>
    public static IEnumerable<FolderNode> All(FolderNode tree) => tree.Children.SelectMany(All).Prepend(tree);

    /// <summary>root 를 훑는다 — listed 를 통과한 파일만 세고 담는다.</summary>
    public static LibraryScan Run(string root, Func<string, bool> listed, CancellationToken token)
    {
        // Trimming the trailing separator lets GetFileName return the folder name. For a drive
        // root such as "C:\" it returns empty, so the full root becomes the display name.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var scan = new LibraryScan(root, new FolderNode(Path.GetFileName(root) is { Length: > 0 } name ? name : root, root, "", null));
        scan.Walk(scan.Tree, listed, token);
        return scan;
    }

    private void Walk(FolderNode node, Func<string, bool> listed, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _byRelative[node.Relative] = node;
        var dir = new DirectoryInfo(node.FullPath);
        try
        {
            foreach (var file in dir.EnumerateFiles())
            {
                if (file.Name.StartsWith('.') || !listed(file.FullName)) continue;
                Files.Add(file);
                node.Count++;
            }
            foreach (var sub in dir.EnumerateDirectories().OrderBy(d => d.Name, NaturalComparer.Instance))
            {
                if (Hidden(sub)) continue;
                // Relative paths are joined with '/': a child of the root gets "a", and its child
                // gets "a/b".
                var child = new FolderNode(sub.Name, sub.FullName, node.IsRoot ? sub.Name : node.Relative + "/" + sub.Name, node);
                node.Children.Add(child);
                Walk(child, listed, token);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The sum runs after every child has been walked. A folder whose listing throws keeps
        // whatever it counted before the exception.
        node.DeepCount = node.Count + node.Children.Sum(c => c.DeepCount);
    }

    /// <summary>점으로 시작하거나(.axe-thumbs 포함) 숨김·시스템 속성이 있는 폴더.</summary>
    private static bool Hidden(DirectoryInfo dir)
        => dir.Name.StartsWith('.') || (dir.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
}
