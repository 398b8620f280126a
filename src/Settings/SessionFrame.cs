using System.Windows;
using Forms = System.Windows.Forms;

namespace AX.Ui;

/// <summary>창 자리 — 지금 자리를 재고, 화면에 보이는 자리인지 보고, 그 화면 안으로 맞춰 놓습니다.</summary>
public static class SessionFrame
{
    /// <summary>보통 상태의 창 자리 — 최대화·최소화 중이면 돌아갈 자리.</summary>
    public static Rect Current(Window window) =>
        window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;

    /// <summary>쓸 만한 자리인지 — 크기가 있고 제목줄이 어느 화면의 작업 영역에 걸칩니다.</summary>
    public static bool IsUsable(Rect frame) =>
        frame is { IsEmpty: false, Width: >= 200, Height: >= 150 }
        && WorkAreas().Any(area => Rect.Intersect(area, new Rect(frame.X, frame.Y, frame.Width, 32)) is { IsEmpty: false, Width: >= 80 });

    /// <summary>창을 그 자리에 놓습니다 — 가장 많이 걸친 화면 안으로 크기와 자리를 맞춥니다.</summary>
    public static void Apply(Window? window, Rect frame)
    {
        if (window is null) return;
        var area = WorkAreas().MaxBy(a => Rect.Intersect(a, frame) is { IsEmpty: false } i ? i.Width * i.Height : 0);
        var width = Math.Min(frame.Width, area.Width);
        var height = Math.Min(frame.Height, area.Height);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Math.Clamp(frame.X, area.Left, area.Right - width);
        window.Top = Math.Clamp(frame.Y, area.Top, area.Bottom - height);
        window.Width = width;
        window.Height = height;
    }

    /// <summary>화면마다 작업 영역(WPF 단위).</summary>
    static IEnumerable<Rect> WorkAreas()
    {
        var scale = Forms.Screen.PrimaryScreen is { } primary ? primary.Bounds.Width / SystemParameters.PrimaryScreenWidth : 1;
        return Forms.Screen.AllScreens.Select(s => new Rect(s.WorkingArea.X / scale, s.WorkingArea.Y / scale, s.WorkingArea.Width / scale, s.WorkingArea.Height / scale));
    }
}
