using System.IO;
using System.Diagnostics;
using System.IO.Pipes;

namespace AX.Tools;

/// <summary>도구를 실행하거나, 떠 있는 도구에 말을 건넨다. 한 창의 인스턴스는 그 창이 다른 도구에 보내는 일을 맡는다.</summary>
public sealed partial class ToolLauncher
{
    /// <summary>도구를 열거나 파일을 보내기 직전 — 창이 하던 입력을 마무리할 때.</summary>
    public event EventHandler<ToolRequestEventArgs>? ToolRequested;
    /// <summary>도구를 열지 못했을 때 — 도구 id.</summary>
    public event EventHandler<string>? LaunchFailed;
    /// <summary>상태 줄에 띄울 한 줄.</summary>
    public event EventHandler<string>? Notice;

    /// <summary>도구마다 하나인 파이프 이름 — 사용자·로그온 세션마다 따로(뮤텍스도 세션마다).</summary>
    public static string PipeName(string id) => $"AX.{id}.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>떠 있는 호스트에 말을 건넨다. 못 건네면 잠시 쉬고 다시, tries 번까지.</summary>
    public static async Task<bool> HandOffAsync(string id, ToolMessage message, int tries, int delayMs)
    {
        AllowForeground();
        for (int i = 0; i < tries; i++)
        {
            if (i > 0) await Task.Delay(delayMs);
            if (await TrySendAsync(id, message, 1000)) return true;
        }
        return false;
    }

    /// <summary>받는 호스트가 제 창을 앞으로 가져올 수 있게 허락한다(Windows 쪽에서 채운다).</summary>
    static partial void AllowForeground();

    /// <summary>파이프로 한 줄 보내고 호스트의 "ok" 를 기다린다.</summary>
    public static async Task<bool> TrySendAsync(string id, ToolMessage message, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(id), PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cancel = new CancellationTokenSource(timeoutMs);
            await pipe.ConnectAsync(cancel.Token);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await writer.WriteLineAsync(message.Write());
            return await reader.ReadLineAsync(cancel.Token) == "ok";
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>말을 다시 실행 인수로 — 끝날 때 다시 여는 실행이 같은 일을 하게.</summary>
    public static IReadOnlyList<string> ArgsFor(ToolMessage message)
    {
        List<string> args = message switch
        {
            { IsSend: true } => ["--send", .. message.Paths!, "--end"],
            { Cmd: "open", Path: { } path } => [path],
            { Cmd: "shot-taken", Path: { } path } => ["--shot", path],
            _ => [],
        };
        if (message.Frame is { } frame) args.AddRange(["--frame", frame]);
        return args;
    }

    /// <summary>도구를 실행한다 — 실행 파일은 이 프로그램 옆에 있다. AXI 자신이면 이 프로세스가 끝나기를 기다렸다가 뜬다.</summary>
    public static bool Launch(ToolTable.Tool tool, IReadOnlyList<string> args)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, tool.Exe);
        bool self = string.Equals(Path.GetFullPath(exe), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in self ? ["--relaunch", Environment.ProcessId.ToString(), .. args] : args) start.ArgumentList.Add(arg);
        try { Process.Start(start)?.Dispose(); return true; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            PELTAVIA.Diag.CrashGuard.Log("tool-launch", ex);
            return false;
        }
    }

    /// <summary>파일들을 다른 도구에 보낸다 — 떠 있으면 건네고, 아니면 보내기 묶음을 들고 실행한다.</summary>
    public async Task SendAsync(ToolTable.Tool tool, IReadOnlyList<string> paths)
    {
        ToolRequested?.Invoke(this, new(tool, paths));
        var message = ToolMessage.Send(paths);
        if (await HandOffAsync(tool.Id, message, 2, 200) || Launch(tool, ArgsFor(message)))
            Notice?.Invoke(this, $"{tool.Name} 에 {paths.Count}개를 보냈습니다");
        else
            LaunchFailed?.Invoke(this, tool.Id);
    }
}

/// <summary>도구 요청 — 어느 도구에 무엇을.</summary>
public sealed class ToolRequestEventArgs(ToolTable.Tool tool, IReadOnlyList<string> paths) : EventArgs
{
    public ToolTable.Tool Tool { get; } = tool;
    public IReadOnlyList<string> Paths { get; } = paths;
}
