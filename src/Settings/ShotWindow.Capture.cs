using System.IO;
using System.Windows.Threading;

namespace EVRARO;

public partial class ShotWindow
{
    /// <summary>캡처 단추 — 지연을 세고, 이 창을 비켜 둔 채 찍어 보여 줍니다.</summary>
    /// <param name="again">지난 영역을 다시 찍을지.</param>
    private Task CaptureAsync(bool region, bool again = false) => TakeShotAsync(region, again, ShotHost.Common.Prefs);

    /// <summary>메뉴의 새 캡처 — 넘겨받은 공통 설정의 캡처 폴더에 찍습니다.</summary>
    private void Capture(CommonSettings.State prefs) => _ = TakeShotAsync(true, false, prefs);

    private void CaptureAgain() => _ = CaptureAsync(true, true);

    private async Task TakeShotAsync(bool region, bool again, CommonSettings.State prefs)
    {
        if (ShotTaker.Busy) return;
        var shot = ShotHost.Shot;
        shot.Reload();
        var folder = prefs.ShotCapture ?? prefs.ShotDirectory ?? CommonSettings.DefaultDirectory;
        var last = again && SettingsBook<CommonSettings.State>.ParseFrame(prefs.ShotLastRegion) is var (x, y, w, h)
            ? ((int)x, (int)y, (int)w, (int)h) : ((int, int, int, int)?)null;
        try
        {
            var taken = await ShotTaker.TakeAsync(region, shot.ShotDelay, folder, shot.ShotCopy, this, last,
                ShotHost.Common, !shot.ShotNoSave, !shot.ShotNoPointer);
            if (taken is null) return;
            if (taken.Saved) ShotHost.Taken(taken, shot.ShotEdit);
            else ShowUnsaved(taken, shot.ShotEdit);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "저장하지 못했습니다 · " + FileErrors.Describe(ex);
        }
    }

    /// <summary>창이 움직이거나 크기가 바뀔 때마다 조금 기다렸다 한 번 자리를 적습니다.</summary>
    private void ScheduleFrameSave()
    {
        if (!IsLoaded) return;
        _frameTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
        {
            _frameTimer!.Stop();
            SaveFrame();
        }, Dispatcher);
        _frameTimer.Stop();
        _frameTimer.Start();
    }
}
