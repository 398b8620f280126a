namespace AX.Tools;

/// <summary>실행 인수 읽기.</summary>
public static class ToolArgs
{
    /// <summary>보내기 묶음(<c>--send 파일… [--end]</c>)을 인수에서 빼내 그 안의 낱말을 돌려준다 — 묶음이 없으면 null.</summary>
    public static IReadOnlyList<string>? TakeSend(List<string> args)
    {
        int start = args.IndexOf("--send");
        if (start < 0) return null;
        int end = args.IndexOf("--end", start + 1);
        if (end < 0) end = args.Count;
        var words = args.GetRange(start + 1, end - start - 1);
        args.RemoveRange(start, Math.Min(end + 1, args.Count) - start);
        return words;
    }
}
