using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace AX.Tools;

/// <summary>한 번에 하나의 AXI — 이름 있는 뮤텍스를 쥔 프로세스가 호스트가 되고, 이름 있는 파이프로 다른 실행의 말을 받는다.</summary>
public sealed class ToolHost : IDisposable
{
    readonly string _id;
    readonly Mutex _mutex;
    readonly CancellationTokenSource _stop = new();

    ToolHost(string id, Mutex mutex) { _id = id; _mutex = mutex; }

    /// <summary>뮤텍스를 열 수조차 없었다(다른 권한의 호스트) — 건네기도 소용없다.</summary>
    public static bool Denied { get; private set; }

    /// <summary>호스트가 되어 본다 — 이미 다른 프로세스가 쥐고 있으면 null. secondaryOk 면 앞 호스트가 무너져 버린 뮤텍스도 넘겨받는다.</summary>
    public static ToolHost? Claim(string id, bool secondaryOk)
    {
        Mutex mutex;
        try { mutex = new Mutex(false, $@"Local\AX.{id}.host"); }
        catch (UnauthorizedAccessException) { Denied = true; return null; }
        Denied = false;
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; if (!secondaryOk) { mutex.ReleaseMutex(); owned = false; } }
        if (owned) return new ToolHost(id, mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>들어오는 말을 하나씩 읽어 넘긴다 — 받은 쪽은 UI 스레드로 옮긴다.</summary>
    public void Listen(Action<ToolMessage> onMessage) => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(ToolLauncher.PipeName(_id), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var message = ToolMessage.Read(await reader.ReadLineAsync(_stop.Token));
                await writer.WriteLineAsync(message is null ? "bad" : "ok");
                if (message is not null) onMessage(message);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PELTAVIA.Diag.CrashGuard.Log("tool-host", ex);
                await Task.Delay(250);
            }
        }
    });

    public void Dispose()
    {
        _stop.Cancel();
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
