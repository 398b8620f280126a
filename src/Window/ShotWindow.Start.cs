using System.Windows.Interop;

namespace EVRARO;

/// <summary>창을 만들고 각 부분을 창에 잇는다</summary>
public partial class ShotWindow
{
    /// <summary>켤 때의 첫 자리(보드나 오늘 폴더)를 아직 열지 않았다.</summary>
    private bool _startView;

    public ShotWindow()
    {
        InitializeComponent();
        BuildEditor();
        BuildBoardMenu();
        HookView();
        HookTreeView();
        HookSideViewBar();
        HookFolders();
        HookLibrary();
        HookPlay();
        HookFrame();
        HookSend();
        RestoreInspectorSize();
        // A saved width is clamped to the column's own limits, so a stored value outside
        // MinWidth–MaxWidth can never size the column past them.
        if (ShotHost.Shot.ShotSideWidth is double side) SideColumn.Width = new(Math.Clamp(side, SideColumn.MinWidth, SideColumn.MaxWidth));
        // With no saved choice, both panels start open.
        ShowSidePanel(ShotHost.Shot.ShotSideOpen ?? true);
        ShowInspector(ShotHost.Shot.ShotInspectorOpen ?? true);
        ShowCaptureToggles();
        // 설정 창이나 다른 도구가 저장 폴더를 바꾸면 보이는 창도 새 폴더를 훑는다
        ShotHost.Common.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible && !_scanPending && _scan != null && !SamePath(_scan.Root, SaveFolder)) { _shownFolder = null; Reload(); OpenStartView(); } });
        // 갤러리 칸을 두 번 누르면 연다 — 별점 칸은 빼고(칸의 풍선 도움말이 약속한다)
        Gallery.MouseDoubleClick += (_, e) =>
        {
            // Only a left double-click opens a cell, and only when the click did not start inside
            // a StarRating and ItemAt resolves a real item.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.OriginalSource is System.Windows.DependencyObject d && FindAncestor<StarRating>(d) is null && ItemAt(d) is { } item)
                OpenEditor(item.Path);
        };
        LockButton.Click += (_, _) => OnLockToggled();
        CaptureBar.SizeChanged += (_, _) => FitEditorBar();
        Editor.IsVisibleChanged += (_, _) => FitEditorBar();
        DpiChanged += (_, _) => UpdateThumbScale();
        // The hook only watches messages. It returns 0 and never sets handled, so every message
        // still reaches the window.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(
            (nint _, int msg, nint wParam, nint _, ref bool _) => { NoteSystemClose(msg, wParam); return 0; });
        Loaded += (_, _) =>
        {
            AlignRightEdge();
            UpdateThumbScale();   // 생성자에서는 배율이 아직 1 이고, 첫 표시에는 DpiChanged 가 오지 않는다
            // If a scan has already run or is queued, the start sequence is skipped so a second
            // first scan is never started.
            if (_scan != null || _scanPending) return;
            _startView = true;   // 오늘 폴더는 훑은 목록에서 찾으므로 첫 훑기가 끝난 뒤 연다(Reload) · 보드는 기다리지 않는다
            Reload(status: StatusText.Text is { Length: > 0 } told ? told : null);   // 창이 뜨며 적힌 알림(설치·업데이트)은 첫 훑기가 끝에 적는다
            // Reload may already have used up _startView. The board opens here only if the flag is
            // still set and no session has been opened in the meantime.
            if (_startView && ShotHost.Shot.ShotStartBoard && _session == null) { _startView = false; OpenStartView(); }
            AskRecovery();   // 지난번 꺼질 때 남은 비상 저장본 · 훑기를 건 뒤에 적어야 훑기가 끝나도 알림이 남는다
        };
    }
}
