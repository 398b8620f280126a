using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVRARO;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
    private void CloseTab(DocTab tab, bool save = true)
    {
        _editor?.CommitText();
        var index = _tabs.IndexOf(tab);
        if (index < 0 && !_floats.Contains(tab)) return;
        var shown = ReferenceEquals(tab, _activeTab);
        if (ReferenceEquals(tab.Session, _lockedSession)) Unlock("잠긴 문서를 닫아 창 잠금을 풀었습니다");
        if (save && tab.Session.Scene.IsBoard && tab.Session.Dirty) ShotBoards.Save(tab.Session, out _);

        var window = tab.Float;
        if (window != null)
        {
            if (shown) MoveLive(DocArea);
            FloatLayer.Children.Remove(window.Root);
            _floats.Remove(tab);
            tab.Float = null;
        }
        else _tabs.RemoveAt(index);

        if (ReferenceEquals(tab, _dockedTab)) _dockedTab = NextDocked(index);
        if (!shown)
        {
            ReleaseIfUnused(tab.Session);
            RenderTabs();
            PaintViews();
            return;
        }
        _activeTab = null;
        var shownTab = _dockedTab ?? _floats.FirstOrDefault();
        if (shownTab == null) CloseEditor();
        else ShowTab(shownTab);
        ReleaseIfUnused(tab.Session);
    }

    // 닫은 탭의 자리가 맨 뒤였으면 바로 앞 탭으로.
    private DocTab NextDocked(int index) => _tabs.Count == 0 ? null : _tabs[Math.Min(index, _tabs.Count - 1)];

    private void DropTab(string path)
    {
        var tab = FindDoc(t => t.Session.Path is {} p && SamePath(p, path));
        if (tab == null) return;
        if (tab.Session.Scene.IsBoard) tab.Session.MarkSaved();
        CloseTab(tab, false);
    }

    private void ReleaseIfUnused(ShotSession session)
    {
        if (ReferenceEquals(session, _session) || ReferenceEquals(session, _lockedSession) ||
            FindDoc(t => ReferenceEquals(t.Session, session)) != null) return;
        if (!session.Scene.IsBoard && !ReferenceEquals(session, _board) && !session.Dirty && !session.HasSceneSteps &&
            session.Path is {} path)
        {
            ShotWorkspace.Release(path);
            Bases.RemoveAll(b => ReferenceEquals(b.Session, session));
        }
    }

    // ── 탭 묶음을 탭바에 놓기 ──

    private static string[] DroppedDocs(IDataObject data) =>
        ((data.GetData(PathsFormat) as string[]) ?? (data.GetData(DataFormats.FileDrop) as string[]) ??
            Array.Empty<string>()).Where(path => File.Exists(path) &&
                (ShotBoards.IsBoardFile(path) || (IsImagePath(path) && !IsVideoPath(path)))).ToArray();

    private void OnTabBarDragOver(object sender, DragEventArgs e)
    {
        var ok = DroppedDocs(e.Data).Length > 0;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        SetDockHint(ok);
    }

    private void OnTabBarDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        SetDockHint(false);
        var paths = DroppedDocs(e.Data);
        if (paths.Length > 0) Dispatcher.BeginInvoke(() => OpenAsTabs(paths));
    }

    private void OpenAsTabs(string[] paths) => OpenTabFrom(paths, 0);

    private void OpenTabFrom(string[] paths, int at)
    {
        if (at >= paths.Length) return;
        var path = paths[at];
        Action next = () => OpenTabFrom(paths, at + 1);
        if (IsShowing(path)) { next(); return; }
        OpenEditorThen(path, null, next);
    }

    // ── 탭 떼어 내기 (탭 하나 = 창 하나) ──
    // 탭바 드래그로 벗어나 놓으면 그 자리에 작은 창이 생긴다.
    // 창은 탭 위에 뜨고 그릴 자리(Live)를 가진다. 탭바에 다시 놓으면 탭으로 돌아간다.

    // 놓을 자리 밴드 — 편집기가 보이지 않을 때만 솟는다.
    private void ShowTabBand(bool on) => TabDropBand.Visibility = on && Editor.Visibility != Visibility.Visible
        ? Visibility.Visible : Visibility.Collapsed;

    private bool _dockHint;

    private void SetDockHint(bool on)
    {
        if (_dockHint == on) return;
        _dockHint = on;
        DockHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        DocTabBar.Background = on ? TabBarHint : TabBarBack;
        TabDropBand.Background = on ? TabBarHint : TabBarBack; // 펼쳐진 밴드는 탭바와 한 면 — 놓을 수 있으면 같이 깊어진다
    }

    // 탭 누름 — 움직임이 드래그 임계를 넘으면 떼어 낸다
    private (DocTab tab, Point at)? _tabPress;

    private void OnTabBarMouseMove(object sender, MouseEventArgs e)
    {
        if (_tabPress is not {} press || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(DocTabBar);
        if (point.Y > DocTabBar.ActualHeight + TabTearDistance)
        {
            // 탭바 아래로 끌려 나감 — 잡은 마우스를 놓고 그 자리에 창으로 떼어 낸다
            _tabPress = null;
            DocTabBar.ReleaseMouseCapture();
            ShowTab(press.tab);
            FloatTab(press.tab, e.GetPosition(DocArea));
            return;
        }
        // 탭바 안에서 좌우로 끌면 그 자리로 옮긴다 (뗴지 않은 채, 드래그한 탭을 넘어온 탭과 자리 바꾸기)
        if (Math.Abs(point.X - press.at.X) < SystemParameters.MinimumHorizontalDragDistance) return;
        foreach (var strip in DocTabs.Children.OfType<Border>())
        {
            if (strip.Tag is not DocTab over || ReferenceEquals(over, press.tab)) continue;
            var left = strip.TranslatePoint(default, DocTabBar).X;
            if (point.X < left || point.X > left + strip.ActualWidth) continue;
            var from = _tabs.IndexOf(press.tab);
            var to = _tabs.IndexOf(over);
            _tabs.RemoveAt(from);
            _tabs.Insert(to, press.tab);
            RenderTabs();
            _tabPress = (press.tab, point);
            return;
        }
    }

    private void OnTabBarMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_tabPress is not {} press) return;
        _tabPress = null;
        DocTabBar.ReleaseMouseCapture();
        ShowTab(press.tab);
    }

    private void FloatTab(DocTab tab, Point at)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0) return;
        // 창 크기 = 장면 크기 그대로 (문서 자리의 80% 에서 잘린다)
        var window = NewFloat(tab, FloatSize(tab));
        tab.Float = window;
        _tabs.RemoveAt(index);
        _floats.Add(tab);
        var grab = new Vector(60, 12);
        FloatLayer.Children.Add(window.Root);
        Canvas.SetLeft(window.Root, Math.Max(0, at.X - grab.X));
        Canvas.SetTop(window.Root, Math.Max(0, at.Y - grab.Y));
        // 뗀 탭에 Live 가 물려 있으면 창으로 따라간다.
        // 떼어 내는 탭이 도킹 자리였으면 다음 탭이 그 자리를 물려받는다.
        if (ReferenceEquals(tab, _dockedTab)) _dockedTab = NextDocked(index);
        ShowLive(tab);
        RenderTabs();
        ShowOriginalSize(tab);
        if (Mouse.LeftButton == MouseButtonState.Pressed) BeginFloatDrag(tab, grab);
    }

    // 탭바에 놓으면 뗀 창은 탭으로 돌아간다
    private void DockTab(DocTab tab)
    {
        var window = tab.Float;
        if (window == null) return;
        tab.Float = null;
        _floats.Remove(tab);
        _tabs.Add(tab);
        // 보이던 탭이 돌아오면 그 탭이 도킹 자리가 된다.
        if (ReferenceEquals(tab, _activeTab)) _dockedTab = tab;
        else _dockedTab ??= tab;
        MoveLiveAfterDock(tab, window);
        RenderTabs();
        PaintViews();
        if (ReferenceEquals(tab, _activeTab)) ShowOriginalSize(tab);
    }

    // 보이던 탭이면 Live 를 문서 자리로 되돌리고, 떠 있던 창을 걷는다.
    private void MoveLiveAfterDock(DocTab tab, DocFloat window)
    {
        if (ReferenceEquals(tab, _activeTab)) MoveLive(DocArea); // 보이던 탭이 돌아온다
        FloatLayer.Children.Remove(window.Root);
    }

    // 기본 크기 — 문서 자리의 80% 안에서 장면 크기에 맞춘다
    private Size FloatSize(DocTab tab)
    {
        var max = new Size(Math.Max(220, DocArea.ActualWidth * 0.8), Math.Max(FloatMinHeight, DocArea.ActualHeight * 0.8));
        if (tab.Session.Scene.IsBoard) return max;
        var frame = tab.Session.Scene.Frame;
        return new Size(Math.Clamp(frame.Width + 2d, 220, max.Width),
            Math.Clamp(frame.Height + FloatTitleHeight + 2d, FloatMinHeight, max.Height));
    }

    private DocFloat NewFloat(DocTab tab, Size size)
    {
        var title = new TextBlock
        {
            Text = TabName(tab), FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        // DockPanel — 제목줄이 창 전체 폭을 잡는다 (드래그·뗐다 놓기의 손잡이 전체)
        var head = new DockPanel { Height = FloatTitleHeight, Background = FloatTitleBack, Cursor = Cursors.SizeAll };
        var close = CloseButton(() => CloseTab(tab));
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(title);
        var picture = new System.Windows.Controls.Image
        {
            Stretch = Stretch.None, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var body = new Grid { Background = Frozen(18, 18, 18), ClipToBounds = true };
        body.Children.Add(picture);
        // 뗀 창은 오른쪽 아래 모서리로 크기를 바꾼다
        var grip = new Thumb { Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNWSE, Opacity = 0 };
        var grid = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        Grid.SetRow(body, 1);
        Grid.SetRow(grip, 1);
        Panel.SetZIndex(grip, 2);
        // 창 틀 — 0행 = 제목줄, 1행 = 본문과 그 위의 모서리 손잡이
        var root = new Border { Width = size.Width, Height = size.Height, BorderThickness = new Thickness(1), BorderBrush = FloatLine, Child = grid };
        grid.Children.Add(head);
        grid.Children.Add(body);
        grid.Children.Add(grip);
        grip.DragDelta += (_, e) =>
        {
            root.Width = Math.Max(220, root.Width + e.HorizontalChange);
            root.Height = Math.Max(FloatMinHeight, root.Height + e.VerticalChange);
        };
        // 창 어디를 누르든 그 탭을 보인다 (단추 위는 빼고). 제목줄이 아니면 같은 누름은 더 새지 않는다.
        root.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (ReferenceEquals(tab, _activeTab) || FindAncestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) != null) return;
            ShowTab(tab);
            if (!head.IsMouseOver) e.Handled = true; // 캡션(제목) 누름은 통과시킨다 — 같은 누름이 창 이동을 잡는다
        };
        // 보이지 않던 탭의 휠은 그 탭을 먼저 보이고 같은 휠을 그리는 판에 넘긴다.
        root.PreviewMouseWheel += (_, e) =>
        {
            if (!WakeFloat(tab)) return;
            e.Handled = true;
            Board.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = Mouse.MouseWheelEvent });
        };
        // 보이지 않던 탭의 가운데 단추 누름도 그 탭을 보인 뒤 그리는 판에 넘긴다.
        root.PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Middle || !WakeFloat(tab)) return;
            e.Handled = true;
            Board.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Middle)
                { RoutedEvent = Mouse.MouseDownEvent });
        };
        head.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true; // 제목줄 끌기는 창을 옮긴다
            var at = e.GetPosition(root);
            BeginFloatDrag(tab, new Vector(at.X, at.Y)); // grab offset = point inside the window
        };
        return new DocFloat { Root = root, Body = body, Picture = picture, Title = title };
    }

    // 보이지 않던 떠 있는 창을 누르면 그 탭을 보인다 — 이미 보이는 탭이면 false.
    private bool WakeFloat(DocTab tab)
    {
        if (ReferenceEquals(tab, _activeTab)) return false;
        ShowTab(tab);
        Editor.UpdateLayout(); // 넘겨줄 입력이 새 배치 위에서 닿도록
        return true;
    }

    private void BeginFloatDrag(DocTab tab, Vector grab)
    {
        if (tab.Float is not {} floating) return;
        _floatDrag = (tab, grab);
        floating.Root.Opacity = .6;
        Editor.CaptureMouse();
    }

    private bool OverTabBar(MouseEventArgs e)
    {
        var at = e.GetPosition(DocTabBar);
        return at.Y >= 0 && at.Y <= DocTabBar.ActualHeight && at.X >= 0 && at.X <= DocTabBar.ActualWidth;
    }

    private void OnFloatDragMove(object sender, MouseEventArgs e)
    {
        if (_floatDrag is not {} drag || drag.Tab.Float is not {} floating) return;
        var point = e.GetPosition(DocArea);
        Canvas.SetLeft(floating.Root, point.X - drag.Grab.X);
        Canvas.SetTop(floating.Root, point.Y - drag.Grab.Y);
        KeepFloatInside(floating);
        SetDockHint(OverTabBar(e));
    }

    // 제목줄만 잡히도록 창 일부는 항상 보인다
    private void KeepFloatInside(DocFloat window)
    {
        var left = Canvas.GetLeft(window.Root);
        var top = Canvas.GetTop(window.Root);
        var width = window.Root.Width;
        var keep = Math.Min(80, width);
        Canvas.SetLeft(window.Root, Math.Clamp(left, keep - width, Math.Max(keep - width, DocArea.ActualWidth - keep)));
        Canvas.SetTop(window.Root, Math.Clamp(top, 0, Math.Max(0, DocArea.ActualHeight - FloatTitleHeight)));
    }

    private void OnFloatDragUp(object sender, MouseButtonEventArgs e)
    {
        if (_floatDrag is not {} drag) return;
        var over = OverTabBar(e);
        Editor.ReleaseMouseCapture();
        EndFloatDrag();
        if (over) DockTab(drag.Tab);
    }

    private void EndFloatDrag()
    {
        if (_floatDrag is not {} drag) return;
        _floatDrag = null;
        if (drag.Tab.Float is {} floating) floating.Root.Opacity = 1;
        SetDockHint(false);
    }
}
