using System.IO;
using System.Security.Cryptography;

namespace AX.Opt;

/// <summary>풀린 꾸러미의 파일 검사 — 꾸러미에 든 files.sha256(sha256sum 의 꼴, 한 줄에 <c>해시  상대경로</c> 나 <c>해시 *상대경로</c>)와 실제 파일을 맞춰 본다.</summary>
public static class PackageFilesCheck
{
    public const string Manifest = "files.sha256";
    public const int Ok = 0, NoManifest = 1, Missing = 2, Changed = 3, Extra = 4;

    /// <summary>종료 코드로 알린다: 0 맞음, 1 목록 없음, 2 빠진 파일, 3 바뀐 파일, 4 목록에 없는 파일(설치된 폴더는 설치가 더한 파일이 있어 보지 않는다).</summary>
    public static int Run(string folder, bool installed)
    {
        string list = Path.Combine(folder, Manifest);
        if (!File.Exists(list)) { Console.Error.WriteLine($"{Manifest} 이(가) 없습니다 · {folder}"); return NoManifest; }
        var expected = File.ReadAllLines(list).Where(l => l.Length > 66)
            .ToDictionary(l => l[66..].Replace('\\', '/'), l => l[..64], StringComparer.OrdinalIgnoreCase);
        foreach (var (name, hash) in expected)
        {
            string file = Path.Combine(folder, name);
            if (!File.Exists(file)) { Console.Error.WriteLine($"빠짐 · {name}"); return Missing; }
            using var stream = File.OpenRead(file);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase))
            { Console.Error.WriteLine($"바뀜 · {name}"); return Changed; }
        }
        if (!installed && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
                .FirstOrDefault(f => f != Manifest && !expected.ContainsKey(f)) is { } extra)
        { Console.Error.WriteLine($"목록에 없음 · {extra}"); return Extra; }
        return Ok;
    }
}
