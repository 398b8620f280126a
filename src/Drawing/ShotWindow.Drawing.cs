using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVRARO.Shot;

namespace EVRARO;

/// <summary>ShotWindow · 색 칸과 색 판, 틀 메뉴, 보기 옮기기</summary>
public partial class ShotWindow
{
    /// <summary>
    /// Null whenever no glide is running.
    /// </summary>
    DispatcherTimer? _frameAnimation;

    /// <summary>틀 메뉴 · 자동 맞추기 켜고 끄기, 내용에 맞추기, 원래대로</summary>
    private void FrameAction(CaptureFrameAction action)
    {
        if (_editor is not { } editor) return;
        switch (action)
        {
            // Auto flips the shared ShotSession.AutoFrame flag rather than a per-window setting.
            case CaptureFrameAction.Auto: SetAutoFrame(!ShotSession.AutoFrame, editor); break;
            case CaptureFrameAction.Fit: editor.FitFrameToContent(); break;
            default: editor.ResetFrame(); break;
        }
    }

    /// <summary>
    /// Stopping and clearing makes later calls no-ops. Every view change cancels first so a running
    /// glide cannot overwrite it.
    /// </summary>
    private void CancelFrameAnimation()
    {
        _frameAnimation?.Stop();
        _frameAnimation = null;
    }

    private void FitScene()
    {
        CancelFrameAnimation();
        Board.FitToView(32);
    }

    /// <summary>center 가 가운데 오도록 0.25초 동안 부드럽게 옮긴다</summary>
    private void CenterOnContent(Vec2 center)
    {
        CancelFrameAnimation();
        // The glide starts from the view center in scene coordinates, and the zoom is held fixed
        // throughout.
        var from = Board.ToScene(new Point(Board.ActualWidth / 2, Board.ActualHeight / 2));
        var zoom = Board.Zoom;
        var start = DateTime.UtcNow;
        // This DispatcherTimer constructor starts the timer at once.
        _frameAnimation = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) =>
        {
            // Progress comes from elapsed time, not tick count, so late ticks do not stretch the
            // 250 ms.
            var t = Math.Min(1, (DateTime.UtcNow - start).TotalMilliseconds / 250);
            // Ease-out cubic: t = 0.5 gives k = 0.875.
            var k = 1 - Math.Pow(1 - t, 3);
            Board.ShowView(new Vec2(from.X + (center.X - from.X) * k, from.Y + (center.Y - from.Y) * k), zoom);
            // The last tick has t = 1, so the view lands exactly on center before stopping.
            if (t >= 1) CancelFrameAnimation();
        }, Dispatcher);
    }

    /// <summary>전경·배경 색 칸 · 바깥 검은 테 안에 흰 테를 두른 칸</summary>
    private UIElement Chip(out Border chip, double size)
    {
        chip = new Border { Width = size, Height = size, BorderBrush = Brushes.White, BorderThickness = new Thickness(1) };
        return new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Child = chip };
    }

    /// <summary>색 독의 전경·배경 칸 · 누르면 그 색의 Hex 와 스포이드 팝업</summary>
    private Border DockChip(double offset, bool fore, string tip)
    {
        var chip = new Border
        {
            Width = 24, Height = 24, BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(3), Cursor = Cursors.Hand, ToolTip = tip,
        };
        Canvas.SetLeft(chip, offset);
        Canvas.SetTop(chip, offset);
        // Last() throws if the dock host has no Canvas child yet, so the dock canvas must be built
        // first.
        ColorDockHost.Children.OfType<Canvas>().Last().Children.Add(chip);
        // Handled stops the release from reaching elements further up.
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenColorChip(fore, chip); };
        return chip;
    }

    private void AreaFill() => _editor?.FillArea();
    private void AreaStroke() => _editor?.StrokeArea();
    private static ShotStrokeLevel Nearest(double width, bool pencil) => ShotPick.NearestLevel(width, pencil);

    private void SelectCropForImage()
    {
        _editor?.ToggleCrop();
        SyncTools();
    }

    /// <summary>Hex 로 정한 색을 판에 보이고 굳힌다</summary>
    private void PickNow(bool updateHex)
    {
        var (h, s, v) = ToHsv(_picked);
        // Gray or black has no meaningful hue, so the previous hue is kept and the hue mark does
        // not jump.
        if (s > 0 && v > 0) _pickHue = h;
        (_pickSat, _pickVal) = (s, v);
        ShowPick(updateHex);
        KeepPick();
    }

    /// <summary>색 독의 판 · 가로 채도, 세로 밝기</summary>
    private void ApplyFromPad(Point at, Size size)
    {
        // Max(1, …) avoids dividing by zero before layout. For example, a press at x = 30 on a 120
        // px pad gives saturation 0.25.
        _dockSat = Math.Clamp(at.X / Math.Max(1, size.Width), 0, 1);
        _dockVal = 1 - Math.Clamp(at.Y / Math.Max(1, size.Height), 0, 1);
        DockApply();
    }

    private void ApplyFromHue(Point at, Size size)
    {
        // The top edge gives 360 and the bottom gives 0.
        _dockHue = (1 - Math.Clamp(at.Y / Math.Max(1, size.Height), 0, 1)) * 360;
        DockApply();
    }

    void DockApply()
    {
        _dockColor = FromHsv(_dockHue, _dockSat, _dockVal);
        ShowDockMarks();
        DockLive(_dockColor);
    }

    /// <summary>팝업의 판 · 가로 채도, 세로 밝기</summary>
    private void ApplyPad(Point at)
    {
        _pickSat = Math.Clamp(at.X / PickSide, 0, 1);
        _pickVal = 1 - Math.Clamp(at.Y / PickSide, 0, 1);
        PickApply();
    }

    private void ApplyHue(Point at)
    {
        _pickHue = (1 - Math.Clamp(at.Y / PickSide, 0, 1)) * 360;
        PickApply();
    }

    void PickApply()
    {
        _picked = FromHsv(_pickHue, _pickSat, _pickVal);
        ShowPick(true);
        LivePick(_picked);
    }
}
