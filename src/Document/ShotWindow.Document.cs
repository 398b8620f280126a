namespace EVRARO;

public partial class ShotWindow
{
    /// <summary>메뉴의 저장(Ctrl+S) — 보고 있는 작도나 보드를 저장하고, 파일에 다 쓸 때 끝나는 일을 돌려줍니다.</summary>
    private Task SaveAsync(ShotSession? session)
    {
        if (session is null || !ReferenceEquals(session, _session)) return Task.CompletedTask;
        return SaveEdited() && !ShowingBoard ? _captureSave : Task.CompletedTask;
    }
}
