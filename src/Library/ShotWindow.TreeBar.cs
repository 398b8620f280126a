using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using EVRARO;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow : Window
{
    // ── 트리 보기 상태 ──
    private ShotViewOptions _treeView = ShotViewOptions.Defaults;

    /// <summary>
    /// Picks the tree view from the saved text, or from defaults when nothing was saved. A fresh
    /// start gets the defaults as they are, and any later start gets them in Tiles mode.
    /// </summary>
    private void HookTreeView()
    {
        var text = ShotHost.Shot.ShotTreeView;
        // Only text holding "mode=" counts as a saved view. Null or any other text falls through
        // to the defaults.
        var saved = text != null && text.Contains("mode=", StringComparison.Ordinal);
        if (saved) _treeView = ShotViewOptions.Parse(text, 36);
        else if (ShotHost.Shot.FirstRun) _treeView = TreeDefaults;
        else _treeView = TreeDefaults with { Mode = ShotViewMode.Tiles };
        ReadTreeScrub(text);
        // Writes the chosen defaults back, so the next start takes the saved branch.
        if (!saved) SaveTreeView();
        FolderRowItem.Look = TreeRowLook.Of(_treeView);
        // Derived from the Look just set, so the cache size matches the mode and width the rows
        // will draw with.
        FolderRowItem.ThumbPixels = TreeThumbPixels(FolderRowItem.Look);
        SyncTreeBar();
    }

    // 캐시 픽셀 = 행 썸네일 폭 × 장치 배율을 버킷에 맞춘 값
    private int TreeThumbPixels(TreeRowLook look) => ThumbLoader.Bucket((look.Mode == ShotViewMode.Tiles
        ? look.CardWidth : look.ListThumbWidth) * DpiScale);

    // 썸네일 픽셀을 다시 잡고, 달라졌을 때만 행 썸네일을 다시 건다
    private void UpdateThumbScale()
    {
        ApplyThumbPixels();
        var pixels = TreeThumbPixels(FolderRowItem.Look);
        // When the new size lands in the same bucket, the rows keep their current thumbnails and
        // nothing reloads.
        if (pixels == FolderRowItem.ThumbPixels) return;
        FolderRowItem.ThumbPixels = pixels;
        foreach (var row in _treeRows) row.RestageThumb();
    }

    // 창의 장치 배율 (알 수 없으면 1)
    private double DpiScale
    {
        get
        {
            var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11;
            // Null means the window has no presentation source yet. That case, and any
            // non-positive value, reads as 1.
            if (m is > 0) return m.Value;
            return 1;
        }
    }

    // 옆 탐색기의 보기 막대와 머리 도구를 잇는다
    private void HookSideViewBar()
    {
        var bar = SideViewBar;
        foreach (var mode in new[] { bar.Tiles, bar.List, bar.Columns })
            mode.Click += OnTreeModeClick;
        bar.Down.Click += OnTreeSizeStepClick;
        bar.Up.Click += OnTreeSizeStepClick;
        bar.More.Click += OnTreeMoreClick;
        bar.More.ToolTip = "더 고르기 · 썸네일만 · 하위 폴더 · 영상 훑어보기 · 정렬";
        bar.Size.ValueChanged += OnTreeSizeChanged;
        var head = SideHeaderTools;
        head.Image.Click += OnTreeKindClick;
        head.Video.Click += OnTreeKindClick;
        head.NewFolder.Click += OnNewFolderClick;
        head.ShowLatest(ShotHost.Common.ExplorerLatestOnly);
        head.Latest.Click += OnLatestFolderClick;
        head.Fold.Click += OnCollapseFoldersClick;
    }

    private void OnTreeMoreClick(object sender, RoutedEventArgs e) =>
        TreeMore.Visibility = SideViewBar.More.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void OnTreeSizeStepClick(object sender, RoutedEventArgs e)
    {
        // A Tag of "1" steps up and any other tag steps down. Each step is an eighth of the range,
        // clamped at both ends. With a range of 80 to 240 the step is 20, so Up from 230 stops at
        // 240.
        if (sender is not System.Windows.FrameworkElement { Tag: string dir } || !_treeView.Sizable) return;
        _treeSizeDrag?.Flush(); // 드래그 중에 단추를 누를 수도 있다 — 누른 자리에서 이어 간다
        var (min, max, cur) = _treeView.SizeRange;
        var step = (max - min) / 8;
        SetTreeView(_treeView.WithSize(Math.Clamp(cur + (dir == "1" ? step : -step), min, max)));
    }

    // 사진/영상 단추 = 종류 고르기. 사진 단추는 캔버스 종류를 같이 고른다.
    private void OnTreeKindClick(object sender, RoutedEventArgs e)
    {
        if (_syncingTreeView || sender is not ToggleButton { Tag: string kind } toggle) return;
        var on = toggle.IsChecked == true;
        var next = _treeView.ToggleKind(kind, on);
        // The canvas kind always follows the image toggle's state.
        SetTreeView(kind == "image" ? next.ToggleKind("canvas", on) : next);
    }

    private void OnTreeModeClick(object sender, RoutedEventArgs e)
    {
        if (_syncingTreeView || sender is not FrameworkElement { Tag: string tag } ||
            !Enum.TryParse<ShotViewMode>(tag, true, out var mode)) return;
        _treeSizeDrag?.Flush();
        SetTreeView(_treeView with { Mode = mode });
    }

    private void OnTreeThumbsOnlyCheck(object sender, RoutedEventArgs e)
    {
        if (_syncingTreeView) return;
        // Works on a copy, so _treeView stays as it is until SetTreeView takes the new value.
        var next = _treeView with { };
        next.Info = TreeThumbsOnly.IsChecked == true ? "none" : "detail";
        SetTreeView(next);
    }

    // 크기 막대의 값 바뀜은 드래그 동안 잦으므로 한데 모아 적용하고, 끝나면 한 번 저장한다 (SettleTreeSize).
    private void OnTreeSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Value changes raised while the window is still initializing are ignored.
        if (_syncingTreeView || !IsInitialized) return;
        // Made on the first change and reused for every later drag.
        _treeSizeDrag ??= new DragCoalescer(Dispatcher, ApplyTreeSizeDrag, SettleTreeSize, 160);
        _treeSizeDrag.Push(e.NewValue);
    }

    // 움직이는 값은 보이는 자리만 맞춘다 — 디스크 기록은 놓을 때(SettleTreeSize)
    private void ApplyTreeSizeDrag(double size)
    {
        _treeView = _treeView.WithSize(size);
        FolderRowItem.Look = TreeRowLook.Of(_treeView);
        foreach (var row in _treeRows) row.LookResized(); // 보이는 행이 새 크기를 따른다
        // The found panel is cached and searched for again only when the cached one is no longer
        // loaded.
        var panel = _treePanel is { IsLoaded: true } ? _treePanel : _treePanel = VisualFind.Child<TreeFlowPanel>(FolderTree);
        panel?.InvalidateMeasure(); // 높이는 행 합에서 오므로 다시 잰다 (행 다시 만들기 없음)
    }

    // 닫기 같은 동기 종점에서 모이던 크기 값을 바로 적용하고 저장한다
    private void FlushSizeDrags()
    {
        // The tree size is saved only when a drag was still pending. Write errors on the view text
        // are noted rather than thrown, so closing carries on.
        if (_treeSizeDrag is {Active: true}) { _treeSizeDrag.Flush(); SaveTreeView(); }
        if (_sizeDrag is not {Active: true}) return;
        _sizeDrag.Flush();
        try { ShotHost.Shot.SetShotView(ViewText); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CrashGuard.Note("axi-view", ex.Message); }
    }
}
