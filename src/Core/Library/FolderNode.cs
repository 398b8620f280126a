namespace EVRARO;

/// <summary>라이브러리의 폴더 하나 — 이름, 경로, 아래 폴더, 파일 수.</summary>
public sealed class FolderNode(string name, string fullPath, string relative, FolderNode? parent)
{
    public string Name { get; } = name;
    public string FullPath { get; } = fullPath;
    /// <summary>뿌리에서 본 상대 경로 — 뿌리는 "".</summary>
    public string Relative { get; } = relative;
    public FolderNode? Parent { get; } = parent;
    public bool IsRoot => Parent is null;
    public int Depth { get; } = parent is null ? 0 : parent.Depth + 1;
    public List<FolderNode> Children { get; } = [];
    /// <summary>이 폴더에 바로 든 파일 수.</summary>
    public int Count { get; set; }
    /// <summary>아래 폴더까지 모두 센 파일 수.</summary>
    public int DeepCount { get; set; }
}
