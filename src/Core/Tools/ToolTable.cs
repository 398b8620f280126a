using System.IO;
namespace AX.Tools;

/// <summary>AX 도구들과 그 이름 — AXI 자신, 그리고 실행 파일 옆 tools.txt 에 적힌 도구(한 줄에 <c>id	이름	실행 파일</c>).</summary>
public static class ToolTable
{
    public sealed record Tool(string Id, string Name, string Exe);

    public static IReadOnlyList<Tool> All { get; } = Load(Path.Combine(AppContext.BaseDirectory, "tools.txt"));

    public static Tool? Find(string id) => All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    internal static List<Tool> Load(string file)
    {
        List<Tool> tools = [new("axi", "AXI", "AXI.exe")];
        try
        {
            if (File.Exists(file))
                tools.AddRange(File.ReadAllLines(file).Select(l => l.Split('\t')).Where(p => p.Length == 3 && p[0] != "axi").Select(p => new Tool(p[0], p[1], p[2])));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return tools;
    }
}
