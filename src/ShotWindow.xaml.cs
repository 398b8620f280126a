using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AX.Shot;
using AX.Tools;
using AX.Ui;
using AX.Ui.Shell;
using ShotEditor = AX.Shot.ShotEditor;

namespace EVRARO;

/// <summary>캡처 갤러리와 편집기를 담는 창.</summary>
public partial class ShotWindow : Window
{
    /// <summary>이 창의 단축키 — 편집기의 키보드 도구(자르기·그리기)가 끼어들지 않는다.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;

        // 파킹된 창은 키를 받지 않는다.
        if (_menuParked)
            return;

        // Adjust gets the first look at every key, ahead of every shortcut below.
        if (AdjustKeyDown(e))
        {
            e.Handled = true;
            return;
        }

        // 조절 세트가 키를 쥐고 있으면 아래 단축키는 모두 건너뛴다.
        if (AdjustOwnsKeys)
            return;

        // 편집사이드바 토글 — 글자 칸의 탭과 자리표시자·받아쓰기 중에는 글자 입력을 보호.
        if (!ShortcutKey.IsTextTab(e)
            && _editor?.IsTyping != true
            && ShortcutKey.TryParse(ShotHost.Common.ShortcutFor("explorer.panel"), out var panelKey)
            && panelKey.Matches(e))
        {
            e.Handled = true;
            OnSidePanelToggleClick(this, e);
            return;
        }

        if (InspectorKey(e)) { e.Handled = true; return; }

        // 폴더 트리에 포커스가 있으면 트리 전용 키가 가로챈다 — 매칭 안 되는 키도 갤러리로 흘리지 않는다.
        if (FolderTree.IsKeyboardFocusWithin)
        {
            if (TreeKeyDown(e)) e.Handled = true;
            return;
        }

        // While the editor is visible, only editor keys and Ctrl+N run, and the gallery keys below
        // never do. Lock, adjust, layer and editor keys are tried in that order.
        if (Editor.Visibility == Visibility.Visible)
        {
            // 파일로 내보내기(Ctrl+Shift+E).
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && e.Key == Key.E && _editor?.IsTyping != true)
            {
                e.Handled = true;
                ExportCurrent();
                return;
            }
            if (LockKey(e)) { e.Handled = true; return; }
            if (AdjustShortcut(e)) { e.Handled = true; return; }
            if (LayerKey(e)) { e.Handled = true; return; }
            if (EditorKeyDown(e)) { e.Handled = true; return; }
            // 글자를 치는 중에는 새 캡처를 막는다 — 자리표시자·받아쓰기의 글자 입력은 가로채지 않는다.
            if (ctrl && e.Key == Key.N && _editor?.IsTyping != true)
            {
                e.Handled = true;
                CaptureAsync(true);
            }
            return;
        }

        // Ctrl+N and Ctrl+F come before the text box check, so they work even with the search box
        // focused.
        if (ctrl && e.Key == Key.N)
        {
            e.Handled = true;
            CaptureAsync(true);
            return;
        }
        if (ctrl && e.Key == Key.F)
        {
            e.Handled = true;
            SearchBox.Focus();
            SearchBox.SelectAll();
            return;
        }

        // 이 아래는 포커스가 글자 칸에 없을 때만 통한다 — 검색 칸의 Esc 는 검색을 비우고 갤러리로 돌아간다.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox typing)
        {
            if (typing == SearchBox && e.Key == Key.Escape)
            {
                e.Handled = true;
                SearchBox.Clear();
                Gallery.Focus();
            }
            return;
        }

        if (ctrl && e.Key == Key.V) { e.Handled = true; PasteInto(GalleryFolder); return; }
        if (ctrl && e.Key == Key.Z) { e.Handled = true; UndoFileOp(); return; }

        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.F5) { e.Handled = true; RefreshAll(); return; }
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Back) { e.Handled = true; GoUp(); return; }

        // Boards and videos are not copied as files.
        if (ctrl && e.Key == Key.C && Chosen is { IsBoard: false, IsVideo: false } item)
        {
            e.Handled = true;
            CopyFile(item.Path);
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Enter && Chosen is { } edited)
        {
            e.Handled = true;
            OpenEditor(edited.Path);
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Delete && Chosen is { } any)
        {
            e.Handled = true;
            TrashChosen();
            return;
        }

        // 이름 바꾸기 F2 — 하나만 골랐을 때.
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.F2 &&
            Chosen is { } renameable && Gallery.SelectedItems.Count == 1)
        {
            e.Handled = true;
            RenameItem(renameable);
            return;
        }

        // D3 and NumPad3 both rate 3, and 0 is accepted too.
        if (Keyboard.Modifiers == ModifierKeys.None && RatingKey(e.Key) is { } n && Chosen is not null)
        {
            e.Handled = true;
            RateChosen(n);
            return;
        }
    }

    /// <summary>숫자 줄과 키패드(NumPad)의 평점 키 0~5.</summary>
    private static int? RatingKey(Key key) => key switch
    {
        >= Key.D0 and <= Key.D5 => key - Key.D0,
        >= Key.NumPad0 and <= Key.NumPad5 => key - Key.NumPad0,
        _ => null
    };

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Key-ups reach the editor only while it is shown.
        if (Editor.Visibility == Visibility.Visible && _editor?.HandleKeyUp(e) == true)
            e.Handled = true;
    }

    private void OnToolRequested(object? sender, ToolRequestEventArgs e) => _editor?.CommitText();
    private void OnToolLaunchFailed(object? sender, string id) => Tell($"{(ToolTable.Find(id)?.Name ?? id)} 을(를) 열지 못했습니다");

    /// <summary>설정 창의 캡처 탭을 호스트에서 띄운다.</summary>
    private void OnSettingsRequested(object? sender, EventArgs e) => ShotHost.OpenSettings(this, SettingsPage.Shot);

    /// <summary>시동 뒤 보이지 않는 곳에서 갤러리를 미리 배치한다 — 첫 캡처의 창 열기가 가벼워진다.</summary>
    internal void Prewarm(Rect frame)
    {
        Reload();
        if (_session == null) OpenStartView(); // 첫 캡처가 가볍도록 시작 화면을 미리 그린다
        // A frame smaller than MinWidth or MinHeight is laid out at the minimum size.
        var size = new Size(Math.Max(frame.Width, MinWidth), Math.Max(frame.Height, MinHeight));
        Measure(size);
        Arrange(new Rect(size));
        UpdateLayout(); // 계산만 미리, Show 에서 그린다.
        _prewarmed = true;
    }

    /// <summary>닫기(숨김) — 다음 캡처에 다시 쓰도록, 상태를 기록하고 하던 일을 멈춘 뒤 숨는다.</summary>
    internal void Park()
    {
        // The text is committed before the board view is remembered and the boards flushed, so it
        // is part of what gets written. Work stops before the hide.
        RememberStartView();
        _editor?.CommitText(); // 받아쓰기 중이던 글이 사라지지 않도록 변경으로 남긴다
        RememberBoardView();
        EVRARO.Shot.ShotBoards.FlushAll();
        FlushRatings();
        SaveFrame();
        SaveSideWidth();
        StopAll();
        Hide();
    }

    /// <summary>다시 보이기 — 다른 폴더의 스캔이거나 스캔이 없으면 저장 폴더를 새로 훑는다.</summary>
    internal void Unpark()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = ShotHost.Shot.ShotMaximized ? WindowState.Maximized : WindowState.Normal;
        Show();
        // 다른 폴더에서 돈 스캔이면 그대로 보여 주지 않는다 — 저장 폴더 기준으로 새로 훑는다.
        if (_scan == null && !_scanPending || (_scan != null && !SamePath(_scan.Root, SaveFolder)))
        {
            _shownFolder = null; // 같은 폴더라며 새 스캔을 건너뛰지 않도록
            _takenWhileHidden.Clear(); // 새로 훑는 범위 안의 파일은 스캔이 표시한다
            Reload();
            OpenStartView();
        }
        else if (_takenWhileHidden.Count > 0)
        {
            // 숨어 있는 사이에 찍힌 파일을 스캔을 기다리지 않고 채운다.
            AddTaken(_takenWhileHidden.Where(File.Exists).ToArray());
            _takenWhileHidden.Clear();
        }
        PlaySoon();
    }

    // ─── 창 기억(크기·모니터·최대화)과 사이드 폭·제목줄 단추 ───

    /// <summary>창의 위치·크기·상태 변화마다 프레임 기록을 예약하고, 창이 닫히면 타이머를 멈춘다.</summary>
    private void HookFrame()
    {
        LocationChanged += (_, _) => ScheduleFrameSave();
        SizeChanged += (_, _) => ScheduleFrameSave();
        StateChanged += (_, _) => ScheduleFrameSave();
        // Stops a pending frame save once the window is gone.
        Closed += (_, _) => _frameTimer?.Stop();
    }

    private void OnSideSplitterDragged(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => SaveSideWidth();

    /// <summary>사이드 패널이 펼쳐져 있는지.</summary>
    internal bool SideOpen => _sideOpen;

    /// <summary>사이드 패널 펴기/접기 — 제목줄 버튼과 단축키가 함께 쓴다.</summary>
    private void OnSidePanelToggleClick(object sender, RoutedEventArgs e)
    {
        ShowSidePanel(!_sideOpen);
        try { ShotHost.Shot.SetShotSideOpen(_sideOpen); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>사이드 패널의 열 폭을 넓히거나 좁히고 패널 내용과 레일의 가시성을 바꾼다.
    /// 접힘은 최소 폭을 0 으로 내린 좁은 축이다.</summary>
    internal void ShowSidePanel(bool open)
    {
        // Repeating the same state returns early. A second collapse would otherwise store the 40
        // px rail width as the open width.
        if (open == _sideOpen) return;
        _sideOpen = open;

        if (!open)
        {
            // 펼쳐진 폭과 최소 폭을 보관했다가, 펼치면 그대로 돌려놓는다
            _sideWidth = SideColumn.Width;
            _sideMin = SideColumn.MinWidth;
            SideColumn.MinWidth = 0;
            // 40 px is the collapsed rail.
            SideColumn.Width = new GridLength(40);
        }
        else
        {
            // 펼칠 때 최소 폭을 먼저 되돌려야 저장해 둔 폭이 그 아래로 눌리지 않는다
            SideColumn.MinWidth = _sideMin;
            SideColumn.Width = _sideWidth;
        }

        var panelControls = open ? Visibility.Visible : Visibility.Collapsed;
        SideFooter.Visibility = panelControls;
        FolderTree.Visibility = panelControls;
        SideHeaderTitle.Visibility = panelControls;
        SideHeaderTools.Visibility = panelControls;
        SideSplitter.Visibility = panelControls;

        SideRail.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        SidePanel.Margin = open ? new Thickness(12, 4, 12, 12)
                                : new Thickness(6, 4, 6, 12);
        SidePanelToggle.ToolTip = open ? "패널 접기" : "패널 펴기";
    }

    private void SaveSideWidth()
    {
        // Nothing is saved while collapsed or before layout, so the collapsed width never replaces
        // the open width.
        if (!_sideOpen || SideColumn.ActualWidth <= 0) return; // 접힌 크기는 남기지 않는다 — 펼칠 때는 남긴 폭을 쓴다
        try { ShotHost.Shot.SetShotSideWidth(SideColumn.ActualWidth); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>창 크기·모니터 기준·최대화 상태를 기록 — 최소화 중이면 기록된 최대화 여부를 따른다.</summary>
    private void SaveFrame()
    {
        // Before load, there is no frame worth saving.
        if (!IsLoaded) return;
        // A minimized window keeps whatever maximized state was saved before.
        bool maximized = WindowState == WindowState.Maximized ||
            (WindowState == WindowState.Minimized && ShotHost.Shot.ShotMaximized);
        try { ShotHost.Shot.SetShotFrame(SessionFrame.Current(this), maximized); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnStateChanged(object? sender, EventArgs e)
    {
        MaximizeGlyph.Data = (Geometry)FindResource(WindowState == WindowState.Maximized ? "Icon.Restore" : "Icon.Maximize");
    }
}
