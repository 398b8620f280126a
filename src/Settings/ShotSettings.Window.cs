using System.IO;
using System.Windows;
using AX.Base;

namespace EVRARO;

public sealed partial class ShotSettings
{
    /// <summary>적어 둔 창 자리 — 없거나 틀렸으면 null.</summary>
    public Rect? ShotBounds => SettingsBook<State>.ParseFrame(_state.ShotFrame) is var (x, y, w, h) ? new Rect(x, y, w, h) : null;

    /// <summary>창 자리와 최대화를 적습니다.</summary>
    public void SetShotFrame(Rect frame, bool maximized) =>
        Set(_state with { ShotFrame = SettingsBook<State>.FrameText(frame.X, frame.Y, frame.Width, frame.Height), ShotMaximized = maximized });

    /// <summary>정렬에 쓰는 파일 항목.</summary>
    public ShotItem ShotItem(string path) => new(new FileInfo(path), path);
}
