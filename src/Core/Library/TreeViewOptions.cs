namespace EVRARO;

/// <summary>목록 트리의 파일 정렬 기준.</summary>
public enum TreeSort { Name, Written, Size, Type }

/// <summary>목록 트리를 펼칠 때의 정렬 — 이름순(오름)은 손으로 놓은 순서를 지킨다.</summary>
public sealed record TreeViewOptions
{
    public TreeSort Sort { get; init; }
    public bool Descending { get; init; }
    /// <summary>손으로 놓은 순서를 지키는가 — 이름순 오름차순일 때.</summary>
    public bool KeepsHandOrder => Sort == TreeSort.Name && !Descending;
}
