namespace EVRARO;

/// <summary>탐색기 보기의 셈 — 휠로 크기 바꾸기, 펼치기 사슬의 깊이.</summary>
public static class ExplorerLook
{
    /// <summary>휠 한 칸(120)에 범위의 1/8 씩 — min..max 로 자른다.</summary>
    public static double WheelSize(double value, int delta, double min, double max)
        => Math.Clamp(value + (max - min) / 8 * delta / 120.0, min, max);

    /// <summary>사슬의 앞에서부터 열린 폴더 수.</summary>
    public static int OpenPrefix(IReadOnlyList<FolderNode> nodes, Func<FolderNode, bool> isOpen)
    {
        var count = 0;
        while (count < nodes.Count && isOpen(nodes[count])) count++;
        return count;
    }

    /// <summary>펼치기 단추가 다음에 열어 둘 깊이 — 사슬이 다 열렸고 딴 폴더가 없으면 0(모두 접기), 아니면 한 단계 더.</summary>
    public static int NextFoldDepth(int total, int open, bool deeperExtra)
        => open >= total && !deeperExtra ? 0 : Math.Min(open + 1, total);
}
