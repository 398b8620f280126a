namespace AX.Tools;

/// <summary>다른 AX 도구의 지금 상태 — 녹화 중인 도구는 이름 있는 뮤텍스 AX.recording 을 쥐고 있다.</summary>
public static class ToolState
{
    public static bool IsRecording
    {
        get
        {
            if (!Mutex.TryOpenExisting(@"Local\AX.recording", out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
    }
}
