using System.Diagnostics;
using System.IO;

namespace EVRARO;

public static partial class ShotHost
{
    /// <summary>폴더는 탐색기로 그 안을 열고, 파일은 골라 보여 준다 — 실패하면 까닭.</summary>
    public static string? OpenExplorer(string path)
    {
        if (!Directory.Exists(path)) return ShellReveal.Reveal([path]);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true })?.Dispose();
        return null;
    }
}
