using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace PELTAVIA.Diag;

/// <summary>문제 기록 — 설정 폴더 아래 logs/axi.log 에 적는다. 비상 처리(프로세스가 무너질 때 마저 쓸 일)도 여기 모인다.</summary>
public static class CrashGuard
{
    static readonly object _gate = new();
    static readonly List<(string Name, Action<Exception?> Flush)> _emergency = [];

    public static string LogFile => Path.Combine(AX.Base.SettingsFolder.Default, "logs", "axi.log");

    public static void Log(string where, Exception? ex) => Write(where, ex?.ToString() ?? "(예외 없음)");

    public static void Note(string where, string text) => Write(where, text);

    /// <summary>무너질 때 부를 일을 건다 — Dispose 로 뗀다.</summary>
    public static IDisposable OnEmergency(string name, Action<Exception?> flush)
    {
        var entry = (name, flush);
        lock (_gate) _emergency.Add(entry);
        return new Release(() => { lock (_gate) _emergency.Remove(entry); });
    }

    /// <summary>걸린 비상 처리를 모두 부른다 — 하나가 실패해도 나머지는 돈다.</summary>
    public static void RunEmergency(Exception? ex)
    {
        (string Name, Action<Exception?> Flush)[] all;
        lock (_gate) all = [.. _emergency];
        foreach (var (name, flush) in all)
        {
            try { flush(ex); }
            catch (Exception failed) { Log("emergency-" + name, failed); }
        }
    }

    static void Write(string where, string text)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{where}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    sealed class Release(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}

/// <summary>빌드 정보 — 개발 빌드(Debug)인지.</summary>
public static class BuildInfo
{
#if DEBUG
    public static bool IsDev => true;
#else
    public static bool IsDev => false;
#endif

    public static string Version => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
}

/// <summary>시작 시간 재기 — 프로세스가 뜬 때부터 지점마다. 개발 빌드나 AX_BENCH=1 일 때만 기록에 남긴다.</summary>
public static class Bench
{
    public static void Mark(string name)
    {
        if (!BuildInfo.IsDev && Environment.GetEnvironmentVariable("AX_BENCH") != "1") return;
        var since = DateTime.Now - Process.GetCurrentProcess().StartTime;
        CrashGuard.Note("bench", $"{name} {since.TotalMilliseconds:0} ms");
    }
}

/// <summary>시동 점검 실행(AX_STARTUP_SMOKE=1) — 트레이, 미리 데우기, 파일 형식 등록 없이 창까지만 띄운다.</summary>
public static class StartupSmoke
{
    public static bool Active { get; } = Environment.GetEnvironmentVariable("AX_STARTUP_SMOKE") == "1";
}
