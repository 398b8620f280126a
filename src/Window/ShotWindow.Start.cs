using System.Windows.Interop;

namespace EVRARO;

/// <summary>ShotWindow 조각 · 창을 만들고 각 부분을 창에 잇는다</summary>
public partial class ShotWindow
{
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
        ShowCaptureToggles();
        LockButton.Click += (_, _) => OnLockToggled();
        CaptureBar.SizeChanged += (_, _) => FitEditorBar();
        Editor.IsVisibleChanged += (_, _) => FitEditorBar();
        DpiChanged += (_, _) => UpdateThumbScale();
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(
            (nint _, int msg, nint wParam, nint _, ref bool _) => { NoteSystemClose(msg, wParam); return 0; });
        Loaded += (_, _) =>
        {
            AlignRightEdge();
            if (_scan != null || _scanPending) return;
            Reload();
            if (_session == null) OpenStartView();
        };
    }
}
