using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Velopack;

namespace AX.Opt;

/// <summary>Velopack 업데이트 — 공통 설정의 업데이트 위치(폴더나 주소)에서 확인해 받아 두고, 도구가 끝날 때 적용한다. 위치가 없으면 확인하지 않는다.</summary>
public static class AppUpdate
{
    static VelopackAsset? _ready;
    static bool _relaunch;
    static int _checking;
    static Process? _watcher;

    /// <summary>트레이에서 확인하는 간격.</summary>
    public static TimeSpan TrayTick { get; } = TimeSpan.FromMinutes(30);
    /// <summary>트레이에서 적용하기 전에 사람이 손을 떼고 있어야 하는 시간.</summary>
    public static TimeSpan TrayIdle { get; } = TimeSpan.FromMinutes(5);
    static readonly TimeSpan Every = TimeSpan.FromHours(6);

    static string ResultFile => Path.Combine(SettingsFolder.Default, "update-result.txt");
    static string StampFile => Path.Combine(SettingsFolder.Default, "update-checked.txt");
    static string TrayMarkFile => Path.Combine(SettingsFolder.Default, "update-relaunch.txt");

    /// <summary>업데이트 위치가 있고 Velopack 으로 설치된 실행일 때만.</summary>
    static UpdateManager? Manager()
    {
        if (string.IsNullOrWhiteSpace(EVRARO.ShotHost.Common.UpdateSource)) return null;
        var manager = new UpdateManager(EVRARO.ShotHost.Common.UpdateSource.Trim());
        return manager.IsInstalled ? manager : null;
    }

    /// <summary>설치·업데이트 직후(Velopack 훅): 파일 형식을 다시 걸고, 다음 시작에 알릴 말을 남긴다.</summary>
    public static void Installed()
    {
        AxbIcon.EnsureFileType();
        WriteResult($"AXI {BuildInfo.Version} 을(를) 설치했습니다", null);
    }

    /// <summary>지우기 직전(Velopack 훅): 파일 형식 등록을 뗀다.</summary>
    public static void Uninstalling() => AxbIcon.Remove();

    /// <summary>때가 되었으면 뒤에서 확인하고 받아 둔다. 창이 보이는 동안(defer)은 미룬다 — 트레이 타이머가 다시 한다.</summary>
    public static void StartBackground(string app, bool manual, Action<string>? found, Action<string>? failed, Func<bool> defer)
    {
        if (_ready is not null || (!manual && (!Due() || defer())) || Manager() is not { } manager) return;
        _ = Task.Run(() => CheckAsync(manager, app, found, failed));
    }

    static bool Due()
    {
        try { return !File.Exists(StampFile) || DateTime.Now - File.GetLastWriteTime(StampFile) > Every; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    static async Task CheckAsync(UpdateManager manager, string app, Action<string>? found, Action<string>? failed)
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            File.WriteAllText(StampFile, DateTime.Now.ToString("O"));
            _ready ??= manager.UpdatePendingRestart;
            if (_ready is null && await manager.CheckForUpdatesAsync() is { } info)
            {
                await manager.DownloadUpdatesAsync(info);
                _ready = info.TargetFullRelease;
            }
            if (_ready is not null)
            {
                string text = $"{app} {_ready.Version} 을(를) 받았습니다 · 끝낼 때 적용합니다";
                CrashGuard.Note("update", text);
                (found ?? (t => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => EVRARO.ShotHost.Window?.Tell(t))))(text);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashGuard.Log("update", ex);
            string text = "업데이트를 확인하지 못했습니다 · " + ex.Message;
            if (failed is null) WriteResult(null, text); else failed(text);
        }
        finally { _checking = 0; }
    }

    /// <summary>트레이 한 걸음: 필요하면 확인하고, 받아 둔 업데이트가 있고 지금 끝내도 되면 true — 트레이로 다시 뜬다.</summary>
    public static async Task<bool> TrayStepAsync(Func<bool> safe)
    {
        if (_ready is null && Due() && Manager() is { } manager) await CheckAsync(manager, "AXI", null, null);
        if (_ready is null || !safe()) return false;
        _relaunch = true;
        return true;
    }

    /// <summary>사람이 키보드·마우스에서 손을 뗀 시간.</summary>
    public static TimeSpan IdleFor()
    {
        var info = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.Time) : TimeSpan.Zero;
    }

    /// <summary>지난 실행이 남긴 업데이트 결과(알림, 실패)를 꺼내고 지운다.</summary>
    public static (string? Notice, string? Failure) TakeTrayResult()
    {
        try
        {
            if (!File.Exists(ResultFile)) return (null, null);
            var lines = File.ReadAllLines(ResultFile);
            File.Delete(ResultFile);
            string? Line(int i) => lines.Length > i && lines[i].Length > 0 ? lines[i] : null;
            return (Line(0), Line(1));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (null, null); }
    }

    static void WriteResult(string? notice, string? failure)
    {
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            File.WriteAllLines(ResultFile, [notice ?? "", failure ?? ""]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("update-result", ex); }
    }

    /// <summary>업데이트로 끝낸 뒤 트레이로 다시 뜨게 표시한다 — 바깥 설치가 끝내며 부르는 --update-finish 도 이 표시를 본다.</summary>
    public static void MarkTrayRelaunch()
    {
        _relaunch = true;
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            File.WriteAllText(TrayMarkFile, Environment.ProcessPath ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Log("update-mark", ex); }
    }

    internal static bool TakeTrayMark()
    {
        try
        {
            if (!File.Exists(TrayMarkFile)) return false;
            File.Delete(TrayMarkFile);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>끝날 때: 받아 둔 업데이트가 있으면 Velopack 이 이 프로세스가 끝나기를 기다려 적용한다(true). 없으면 false.</summary>
    public static bool ApplyOnExit()
    {
        if (_ready is null || Manager() is not { } manager) return false;
        try
        {
            if (_watcher is { HasExited: false }) _watcher.Kill();
            manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: _relaunch, restartArgs: _relaunch ? ["--tray"] : []);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashGuard.Log("update-apply", ex);
            WriteResult(null, "업데이트를 적용하지 못했습니다 · " + ex.Message);
            return false;
        }
    }

    /// <summary>창이 트레이로 숨을 때 받아 둔 업데이트가 있으면 지킴이를 띄운다 — AXI 가 어떻게 끝나든(꺼짐, 로그오프) 그 뒤에 적용된다.</summary>
    public static void StartWatcherIfPending()
    {
        if (_ready is null || _watcher is { HasExited: false } || Environment.ProcessPath is not { } exe) return;
        try { _watcher = Process.Start(exe, ["--update-watch", Environment.ProcessId.ToString()]); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { CrashGuard.Log("update-watch", ex); }
    }

    /// <summary>지킴이 실행(<c>--update-watch pid</c>): 그 프로세스가 끝나면 받아 둔 업데이트를 적용하고 끝난다.</summary>
    public static bool Watch(string[] args)
    {
        if (args is not ["--update-watch", var pidText] || !int.TryParse(pidText, out int pid)) return false;
        WaitExit(pid, Timeout.Infinite);
        try
        {
            if (Manager() is { } manager && manager.UpdatePendingRestart is { } pending) manager.ApplyUpdatesAndExit(pending);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { CrashGuard.Log("update-watch", ex); }
        return true;
    }

    /// <summary>자체 점검(<c>--self-test</c>): 판과 설치 여부를 적고, 이 폴더의 파일을 검사해 종료 코드로 알린다.</summary>
    public static bool RunSelfTest(string[] args)
    {
        if (args is not ["--self-test", ..]) return false;
        bool installed = new UpdateManager(AppContext.BaseDirectory).IsInstalled;
        Console.WriteLine($"AXI {BuildInfo.Version} · {(installed ? "설치됨" : "설치 안 됨")}");
        Environment.ExitCode = PackageFilesCheck.Run(AppContext.BaseDirectory, installed);
        return true;
    }

    /// <summary>다시 뜨기(<c>--relaunch pid 인수…</c>): 앞 프로세스가 끝나기를 기다렸다가 그 인수로 AXI 를 띄운다.</summary>
    public static bool Relaunch(string[] args)
    {
        if (args is not ["--relaunch", var pidText, .. var rest] || !int.TryParse(pidText, out int pid)) return false;
        WaitExit(pid, 30_000);
        Start(rest);
        return true;
    }

    internal static void Start(string[] args)
    {
        try { Process.Start(Environment.ProcessPath!, args)?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { CrashGuard.Log("relaunch", ex); }
    }

    static void WaitExit(int pid, int timeoutMs)
    {
        try { using var process = Process.GetProcessById(pid); process.WaitForExit(timeoutMs); }
        catch (ArgumentException) { }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInput { public uint Size; public uint Time; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetLastInputInfo(ref LastInput info);
}

/// <summary>바깥 설치가 끝난 뒤의 실행(<c>--update-finish</c>): 업데이트로 끝났던 AXI 를 트레이로 다시 띄우고 끝난다.</summary>
public static class UpdateFinish
{
    public static bool HandOff(string[] args)
    {
        if (!args.Contains("--update-finish")) return false;
        if (AppUpdate.TakeTrayMark()) AppUpdate.Start(["--tray"]);
        return true;
    }
}

/// <summary>이 AXI 의 꾸러미인지 — 설치 프로그램이 닫아 달라며 건넨 폴더가 이 실행의 폴더(또는 Velopack 루트)인지.</summary>
public static class AxPackage
{
    public static bool IsMine(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var here = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        return LibraryFiles.Same(folder, here) || Path.GetDirectoryName(here) is { } root && LibraryFiles.Same(folder, root);
    }
}
