using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AX.Tools;

/// <summary>도구 신호의 종류 — 창 메시지의 wParam.</summary>
public enum ToolSignalKind
{
    /// <summary>호스트가 바뀌었다(떴거나 끝났다).</summary>
    HostChanged = 1,
    /// <summary>공통 설정이 바뀌었다 — 받은 도구는 설정과 단축키를 다시 읽는다.</summary>
    SettingsChanged = 3,
}

/// <summary>다른 AX 도구들에 알리는 창 메시지 — 모든 최상위 창에 뿌리고, lParam 은 보낸 프로세스 id.</summary>
public static class ToolSignal
{
    /// <summary>등록된 메시지 번호 — 같은 이름이면 모든 프로세스에서 같다.</summary>
    public static int Message { get; } = (int)RegisterWindowMessage("AX.ToolSignal");

    public static void Post(ToolSignalKind kind) =>
        PostMessage(HwndBroadcast, (uint)Message, (nint)(int)kind, Environment.ProcessId);

    static readonly nint HwndBroadcast = 0xffff;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}

/// <summary>마지막 건네기 — 파이프가 늦는 호스트에 한 번 더 오래 기다려 건네고, 그래도 안 되면 그 창이라도 앞으로 부른다.</summary>
public static class SecondInstance
{
    public static async Task HandOffAsync(string id, ToolMessage message)
    {
        var others = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "AXI"))
            .Where(p => p.Id != Environment.ProcessId).ToList();
        foreach (var other in others) ToolLauncher.AllowSetForegroundWindow(other.Id);
        if (!await ToolLauncher.TrySendAsync(id, message, 5000))
        {
            foreach (var other in others)
            {
                if (other.MainWindowHandle == 0) continue;
                WindowHelpers.ShowWindow(other.MainWindowHandle, 9);
                WindowHelpers.SetForegroundWindow(other.MainWindowHandle);
            }
        }
        foreach (var other in others) other.Dispose();
    }
}
