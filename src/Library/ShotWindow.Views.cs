/*
 * Keeps two separate sets of view options: `_treeView` for the list explorer tree and `_view` for
 * the gallery. Toolbar handlers turn a control's Tag or check state into new options, using
 * `with`, `SortBy`, `WithSize` or `ToggleKind`. They pass the result to `SetTreeView` or
 * `SetView`, which apply it, rewrite the toolbar controls under a syncing flag so those writes are
 * not read back as user input, and schedule a delayed save. `HookView` must run first: it reads
 * the stored gallery view, wires the gallery's mouse, drag and key events, and applies the view
 * without saving. `Compare` defines item order for both the gallery and the tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
    /// <summary>트리 보기 설정을 저장한다.</summary>
    private void SettleTreeSize()
    {
        // The bar is synced and a save scheduled on every call, but rows restage thumbnails only
        // when the pixel size derived from the current look differs from the stored one, so
        // repeated calls at the same size redraw nothing.
        SyncTreeBar();
        SaveTreeViewSoon();

        int pixels = TreeThumbPixels(FolderRowItem.Look);
        if (pixels == FolderRowItem.ThumbPixels) return;
        FolderRowItem.ThumbPixels = pixels;
        // Every existing row is told to redo its thumbnail at the new pixel size.
        foreach (var row in _treeRows) row.RestageThumb();
    }

    /// <summary>정렬 기준 선택이 바뀌면 저장한다.</summary>
    private void OnTreeSortChoice(object sender, SelectionChangedEventArgs e)
    {
        // `SyncTreeBar` holds `_syncingTreeView` true while it sets `SelectedItem`, so the
        // selection change it causes ends here instead of being saved again as a new choice.
        if (_syncingTreeView) return;
        var choice = TreeSortChoice.SelectedItem as ComboBoxItem;
        // The item's Tag holds the enum name; a missing item, a non-string Tag, an unknown name or
        // the key already in use all leave the options unchanged.
        if (choice?.Tag is not string raw
            || !Enum.TryParse(raw, out ShotSortKey key) || key == _treeView.Sort) return;
        SetTreeView(_treeView.SortBy(key));
    }

    /// <summary>정렬 방향을 바꾼다.</summary>
    private void OnTreeSortDirectionClick(object sender, RoutedEventArgs e)
        => SetTreeView(_treeView with { Descending = !_treeView.Descending });

    /// <summary>별점 하한 선택이 바뀌면 저장한다.</summary>
    private void OnTreeRatingChoice(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingTreeView) return;
        var choice = TreeRatingChoice.SelectedItem as ComboBoxItem;
        // The Tag is read as the minimum rating; for example Tag "3" gives `MinRating` 3, and
        // `TreePasses` then hides files rated 0 to 2.
        if (choice?.Tag is not string raw || !int.TryParse(raw, out var value)) return;
        SetTreeView(_treeView with { MinRating = value });
    }

    /// <summary>깊게 훑기를 켜고 끈다.</summary>
    private void OnTreeDeepCheck(object sender, RoutedEventArgs e)
    {
        // Ignored while `SyncTreeBar` is setting the check box, so only a user click changes the
        // options.
        if (!_syncingTreeView) SetTreeView(_treeView with { Deep = TreeDeep.IsChecked == true });
    }

    /// <summary>리스트 익스플로러 보기 설정을 적용하고 저장한다.</summary>
    internal void SetTreeView(ShotViewOptions next)
    {
        // When nothing changed, the rows are kept and only the bar is resynced, which puts any
        // control the user toggled back to the stored state.
        if (next == _treeView)
        {
            SyncTreeBar();
            return;
        }

        _treeView = next;
        // The static look and thumbnail size are updated before the rows are cleared and rebuilt
        // below.
        FolderRowItem.Look = TreeRowLook.Of(next);
        FolderRowItem.ThumbPixels = TreeThumbPixels(FolderRowItem.Look);
        SyncTreeBar();

        // 정렬·표시가 바뀌면 행 순서가 달라지므로 다시 만든다.
        _treeRows.Clear();
        BuildTree();
        SaveTreeViewSoon();
    }

    /// <summary>보기 설정 저장을 잠깐 늦춘다.</summary>
    private void SaveTreeViewSoon()
    {
        // The timer and its Tick and Closed handlers are created once, on the first call, and
        // reused afterwards.
        if (_saveTreeView == null)
        {
            _saveTreeView = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };
            _saveTreeView.Tick += (_, _) =>
            {
                // Stopping in Tick makes each burst of changes save only once.
                _saveTreeView.Stop();
                SaveTreeView();
            };
            Closed += (_, _) =>
            {
                // A running timer means a save is still pending, so closing the window writes it
                // at once instead of dropping it.
                if (!_saveTreeView.IsEnabled) return;
                _saveTreeView.Stop();
                SaveTreeView();
            };
        }
        // Stop then Start restarts the 600 ms countdown; changes at 0, 200 and 400 ms give a
        // single save at about 1000 ms.
        _saveTreeView.Stop();
        _saveTreeView.Start();
    }

    /// <summary>리스트 익스플로러 보기 설정을 저장한다.</summary>
    private void SaveTreeView()
    {
        // Only I/O and access errors are caught and shown in the status bar; any other exception
        // propagates to the caller.
        try { ShotHost.Shot.SetShotTreeView(TreeViewText); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"리스트 익스플로러 보기 설정을 저장하지 못했습니다 · {FileErrors.Describe(ex)}";
        }
    }

    /// <summary>리스트 익스플로러 툴바를 현재 보기 설정에 맞춘다.</summary>
    private void SyncTreeBar()
    {
        // The flag is cleared in `finally`, so a throwing setter cannot leave the tree handlers
        // ignoring input.
        _syncingTreeView = true;
        try
        {
            SideViewBar.Tiles.IsChecked = _treeView.Mode == ShotViewMode.Tiles;
            SideViewBar.List.IsChecked = _treeView.Mode == ShotViewMode.List;
            SideViewBar.Columns.IsChecked = _treeView.Mode == ShotViewMode.Columns;
            SideHeaderTools.Image.IsChecked = _treeView.Kinds.Contains("image");
            SideHeaderTools.Video.IsChecked = _treeView.Kinds.Contains("video");
            // An Info value of "none" means thumbnails only, and that option is enabled only in
            // tile mode.
            TreeThumbsOnly.IsChecked = _treeView.Info == "none";
            TreeThumbsOnly.IsEnabled = _treeView.Mode == ShotViewMode.Tiles;

            var (min, max, value) = _treeView.SizeRange;
            SideViewBar.Size.Minimum = min;
            SideViewBar.Size.Maximum = max;
            SideViewBar.Size.Value = value;
            // The chained assignment gives both step buttons and the slider the same enabled
            // state, taken from `Sizable`.
            var sizable = SideViewBar.Down.IsEnabled = SideViewBar.Up.IsEnabled
                = _treeView.Sizable;
            SideViewBar.Size.IsEnabled = sizable;

            // The item whose Tag equals the enum name is selected; if none matches,
            // `FirstOrDefault` returns null and the selection is cleared.
            TreeSortChoice.SelectedItem = TreeSortChoice.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == _treeView.Sort.ToString());
            TreeSortDirection.IsChecked = _treeView.Descending;
            TreeSortDirectionText.Text = _treeView.Descending ? "내림" : "오름";
            TreeRatingChoice.SelectedItem = TreeRatingChoice.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == _treeView.MinRating.ToString());

            TreeDeep.IsChecked = _treeView.Deep;
            TreeScrub.IsChecked = _treeScrub;
            TreeScrub.IsEnabled = _treeView.Mode == ShotViewMode.Tiles;
        }
        finally { _syncingTreeView = false; }
    }

    /// <summary>트리 보기 설정에서 정렬 기준만 꺼낸다.</summary>
    private TreeViewOptions TreeLook => new()
    {
        Sort = _treeView.Sort switch
        {
            ShotSortKey.Written => TreeSort.Written,
            ShotSortKey.Bytes => TreeSort.Size,
            ShotSortKey.Kind => TreeSort.Type,
            _ => TreeSort.Name
        },
        Descending = _treeView.Descending
    };

    /// <summary>트리 항목 순서</summary>
    private Comparison<FileInfo> TreeFileOrder()
    {
        // A single sort compares the same file many times, so each `ShotItem` is built once per
        // returned delegate and cached by full path, ignoring case.
        Dictionary<string, ShotItem> made = new(StringComparer.OrdinalIgnoreCase);
        // The options are captured once, so every comparison made by this delegate uses the same
        // sort even if `_treeView` is replaced meanwhile.
        var view = _treeView;
        ShotItem Item(FileInfo f)
        {
            if (made.TryGetValue(f.FullName, out var cached)) return cached;
            made[f.FullName] = cached = ShotHost.Shot.ShotItem(f.FullName);
            return cached;
        }

        // Ordering uses `Compare`, the same rules and tie-breaks as the gallery.
        return (a, b) => Compare(view, Item(a), Item(b));
    }

    /// <summary>트리가 보여 줄 파일</summary>
    private bool TreePasses(FileInfo file)
    {
        // A file whose kind is not enabled in the tree options is hidden whatever its rating.
        if (!_treeView.Kinds.Contains(KindOf(file.Name))) return false;
        // A minimum of 0 or less turns the rating filter off; with no state or no rating a file
        // counts as 0, so with `MinRating` 2 it is hidden.
        return _treeView.MinRating <= 0 || (_state?.Rating(file.FullName) ?? 0) >= _treeView.MinRating;
    }

    /// <summary>목록·칼럼 보기에 쓰는 세로 행 패널을 만든다.</summary>
    private static ItemsPanelTemplate RowsPanel()
    {
        // List and column modes stack rows vertically in a virtualizing panel with a 7-unit
        // margin.
        var panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        panel.SetValue(MarginProperty, new Thickness(7));
        ItemsPanelTemplate template = new(panel);
        // The template is sealed so it can no longer be changed once it is built.
        template.Seal();
        return template;
    }

    /// <summary>갤러리를 현재 보기 설정에 맞추고 이벤트를 건다.</summary>
    private void HookView()
    {
        // The panel from markup is kept so `ApplyView` can switch back to it when returning to
        // tile mode.
        _tilesPanel = Gallery.ItemsPanel;
        _view = ShotViewOptions.Parse(ShotHost.Shot.ShotView, 64);
        // The same stored view text is also read for the list scrub setting.
        ReadListScrub(ShotHost.Shot.ShotView);

        // A click on empty space clears the selection only when neither Ctrl nor Shift is held, so
        // a modified click keeps the current selection.
        _galleryPick = DragPick.Attach(Gallery, new DragPickOptions
        {
            EmptyClick = keys =>
            {
                if ((keys & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) Gallery.UnselectAll();
            }
        });
        // The tree follows the gallery selection only when a drag pick ends without being
        // cancelled.
        _galleryPick.Ended += cancelled => { if (!cancelled) FollowGalleryInTree(); };
        Gallery.PreviewMouseLeftButtonDown += OnGalleryMouseDown;
        AltKey.GuardWheel(this);
        Gallery.PreviewMouseWheel += OnGalleryWheel;
        Gallery.PreviewMouseDown += OnGalleryPanDown;
        Gallery.PreviewMouseMove += OnGalleryPanMove;
        Gallery.PreviewMouseUp += OnGalleryPanUp;
        Gallery.LostMouseCapture += (_, _) => EndGalleryPan();

        Gallery.PreviewMouseMove += OnGalleryMouseMove;
        Gallery.PreviewMouseLeftButtonUp += OnGalleryMouseUp;
        Gallery.DragOver += OnGalleryDragOver;
        Gallery.Drop += OnGalleryDrop;

        Gallery.KeyDown += OnGalleryEscape;
        // Closing the window flushes any pending slider drags.
        Closed += (_, _) => FlushSizeDrags();
        // The view was just read from storage, so it is applied without saving.
        ApplyView(save: false);
    }

    /// <summary>보기 설정을 바꾸고 바뀐 것에 따라 항목과 목록을 고친다.</summary>
    private void SetView(ShotViewOptions next)
    {
        if (next == _view) { ApplyView(save: false, remode: false); return; } // 눌러 꺼진 단추를 설정대로 되돌린다

        // The old and new options are compared before `_view` is replaced, because after that
        // assignment the old values are gone.
        var infoChanged = next.Info != _view.Info || !next.InfoFields.SetEquals(_view.InfoFields);
        var orderChanged = next.Sort != _view.Sort || next.Descending != _view.Descending
            || next.MinRating != _view.MinRating || next.Deep != _view.Deep
            || !next.Kinds.SetEquals(_view.Kinds);
        // Changing only the mode sets `remode` but neither of the other flags, so items keep their
        // info and the list is not refiltered.
        var remode = next.Mode != _view.Mode;

        _view = next;
        ApplyView(save: true, remode: remode);

        // Every loaded item is told its info changed, whether or not it is currently visible.
        if (infoChanged)
            foreach (var item in _byKey.Values) item.InfoChanged();

        // Sort, rating, depth and kind changes all go through `ShowPlace(null)`, the same call the
        // search timer uses to refilter the list.
        if (orderChanged)
            ShowPlace(null);
    }

    /// <summary>쪽판에 올리는 칸 크기를 보기 설정에 맞춘다.
    /// 작은 창의 칸을 큰 창에서 그대로 늘리면 모습이 흐리다.</summary>
    private void ApplyThumbPixels()
    {
        // The target size is the tile width or the list thumbnail width times the DPI scale, then
        // bucketed; for example a width of 160 at scale 1.5 gives 240 before bucketing.
        var wanted = ThumbLoader.Bucket((_view.Mode == ShotViewMode.Tiles ? Look.TileWidth : Look.ListThumbWidth) * DpiScale);
        // Items refresh only when the bucket changes, so small size steps inside one bucket cause
        // no reload.
        if (wanted == ShotItem.ThumbPixels) return;
        ShotItem.ThumbPixels = wanted;
        foreach (var item in _byKey.Values) item.Refresh();
    }

    /// <summary>보기 설정을 갤러리에 적용하고 저장한다.</summary>
    private void ApplyView(bool save, bool remode = true)
    {
        // `Look` is applied first because `ApplyThumbPixels` reads its widths.
        Look.Apply(_view);
        ShotItem.View = _view;
        ApplyThumbPixels();

        if (remode)
        {
            // 같은 갤러리를 세 모양으로 쓴다.
            var tiles = _view.Mode == ShotViewMode.Tiles;
            // One gallery control serves all three modes by swapping its panel, item style and
            // item template.
            Gallery.ItemsPanel = tiles ? _tilesPanel : _rowsPanel;
            Gallery.ItemContainerStyle = (Style)FindResource(tiles ? "ThumbItem" : "RowItem");
            Gallery.ItemTemplate = (DataTemplate)FindResource(_view.Mode switch
            {
                ShotViewMode.List => "ListTemplate",
                ShotViewMode.Columns => "ColumnsTemplate",
                _ => "TileTemplate"
            });
            Gallery.Padding = tiles ? new Thickness(12, 10, 12, 10) : new Thickness(12, 4, 12, 8);
            ColumnsHeader.Visibility = _view.Mode == ShotViewMode.Columns ? Visibility.Visible : Visibility.Collapsed;
            // The cached panel is dropped because its type may have changed; `OnViewGridCheck`
            // looks it up again.
            _panel = null;
        }

        // While this flag is set, the handlers ignore the change events raised by the control
        // writes below.
        _syncingView = true;
        ModeTiles.IsChecked = _view.Mode == ShotViewMode.Tiles;
        ModeList.IsChecked = _view.Mode == ShotViewMode.List;
        ModeColumns.IsChecked = _view.Mode == ShotViewMode.Columns;

        var (min, max, value) = _view.SizeRange;
        SizeSlider.Minimum = min;
        SizeSlider.Maximum = max;
        SizeSlider.Value = value;
        ViewGrid.IsChecked = _view.Grid;
        ViewGrid.IsEnabled = _view.Mode == ShotViewMode.Tiles;
        ViewThumbsOnly.IsChecked = _view.Info == "none";
        ViewDeep.IsChecked = _view.Deep;
        ViewScrub.IsChecked = _listScrub;
        ViewScrub.IsEnabled = _view.Mode == ShotViewMode.Tiles;
        PlayAllToggle.IsChecked = _view.Play == ShotPlayMode.Always;
        PlayHoverToggle.IsChecked = _view.Play == ShotPlayMode.Hover;
        var sizable = SizeDown.IsEnabled = SizeUp.IsEnabled = _view.Sizable;
        SizeSlider.IsEnabled = sizable;

        SortChoice.SelectedItem = SortChoice.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _view.Sort.ToString());
        SortDirection.IsChecked = _view.Descending;
        SortDirectionText.Text = _view.Descending ? "내림" : "오름";
        RatingChoice.SelectedItem = RatingChoice.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _view.MinRating.ToString());
        foreach (var box in ColumnChecks.Children.OfType<CheckBox>())
            box.IsChecked = !_view.Hidden.Contains((string)box.Tag);
        foreach (var box in KindFilter.Children.OfType<ToggleButton>())
            box.IsChecked = _view.Kinds.Contains((string)box.Tag);
        // The filter button carries the Tag "on" whenever some kind is hidden or a minimum rating
        // is set, and null when everything is shown.
        KindFilterButton.Tag = ShotViewOptions.KindNames.All(_view.Kinds.Contains) && _view.MinRating == 0
            ? null : "on";
        _syncingView = false;
        PlaySoon();
        PaintHeaders();
        // Saving is optional: `HookView` and the undo paths pass `save: false`.
        if (save) SaveViewSoon();
    }

    /// <summary>
    /// Only the header of the current sort key gets an arrow; for example sorting by bytes in
    /// descending order shows "용량  ▼" and leaves the other headers plain.
    /// </summary>
    private void PaintHeaders()
    {
        // 정렬 기준인 열에만 방향을 붙인다.
        string Head(ShotSortKey key, string text) => key != _view.Sort
            ? text : text + (_view.Descending ? "  ▼" : "  ▲");
        HeadName.Content = Head(ShotSortKey.Name, "이름");
        HeadDate.Content = Head(ShotSortKey.Written, "날짜");
        HeadBytes.Content = Head(ShotSortKey.Bytes, "용량");
        HeadPixels.Content = Head(ShotSortKey.Pixels, "해상도");
        HeadRating.Content = Head(ShotSortKey.Rating, "별점");
        HeadKind.Content = Head(ShotSortKey.Kind, "종류");
    }

    /// <summary>마우스를 따라가는 동안 저장이 디스크를 두드리지 않도록 늦춘다.</summary>
    private void SaveViewSoon()
    {
        // Uses the same delayed save as the tree view, with a 600 ms restart on each change.
        if (_saveView == null)
        {
            _saveView = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };
            _saveView.Tick += (_, _) =>
            {
                _saveView.Stop();
                try { ShotHost.Shot.SetShotView(ViewText); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    StatusText.Text = $"보기 설정을 저장하지 못했습니다 · {FileErrors.Describe(ex)}";
                }
            };
            Closed += (_, _) =>
            {
                // On close, a pending save is written at once and its I/O or access errors are
                // ignored.
                if (!_saveView.IsEnabled) return;
                _saveView.Stop();
                try { ShotHost.Shot.SetShotView(ViewText); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            };
        }
        _saveView.Stop();
        _saveView.Start();
    }

    /// <summary>현재 보기 설정으로 두 항목을 비긴다.</summary>
    private int Comparer(ShotItem a, ShotItem b) => Compare(_view, a, b);

    /// <summary>만들어 둔 항목을 서로 비겨 순서를 정한다. 같은 값이면
    /// 최근 날짜가 앞서고, 그다음 이름 순서를 따른다.</summary>
    internal static int Compare(ShotViewOptions view, ShotItem a, ShotItem b)
    {
        // The chosen key gives the primary difference, and the default branch covers `Written` and
        // any key not listed.
        int diff = view.Sort switch
        {
            ShotSortKey.Name => NaturalComparer.Instance.Compare(a.Name, b.Name),
            ShotSortKey.Bytes => a.Bytes.CompareTo(b.Bytes),
            ShotSortKey.Pixels => a.Pixels.CompareTo(b.Pixels),
            ShotSortKey.Rating => a.Rating.CompareTo(b.Rating),
            ShotSortKey.Kind => string.Compare(a.Kind, b.Kind, StringComparison.CurrentCultureIgnoreCase),
            _ => a.Written.CompareTo(b.Written)
        };
        // Only the primary difference is reversed; the tie-breaks below keep their order in both
        // directions.
        if (view.Descending) diff = -diff;
        if (diff != 0) return diff;

        // Comparing b with a puts newer files first; two files of equal size keep newest-first
        // order even in ascending size sort, and same-date files then fall back to natural name
        // order.
        var date = b.Written.CompareTo(a.Written);
        return date != 0 ? date : NaturalComparer.Instance.Compare(a.Name, b.Name);
    }

    /// <summary>보기 설정과 검색어로 보여 줄 파일을 거른다.</summary>
    private bool Passes(FileInfo file)
    {
        if (!_view.Kinds.Contains(KindOf(file.Name))) return false;
        // The rating filter matches the tree's: ratings below the minimum are hidden and a missing
        // rating counts as 0.
        if (_view.MinRating > 0 && (_state?.Rating(file.FullName) ?? 0) < _view.MinRating) return false;
        var query = SearchBox.Text.Trim();
        // A blank or whitespace-only query lets every file through; otherwise the file name must
        // contain the query as a substring, ignoring case.
        return query.Length == 0 || file.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>열 머리를 누르면 그 기준으로 정렬한다.</summary>
    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        // The header's Tag must hold a `ShotSortKey` name; any other header click does nothing.
        if (sender is FrameworkElement header && header.Tag is string raw
            && Enum.TryParse(raw, out ShotSortKey key))
            SetView(_view.SortBy(key));
    }

    /// <summary>정렬 기준 선택이 바뀌면 보기에 적용한다.</summary>
    private void OnSortChoice(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingView) return;
        var choice = SortChoice.SelectedItem as ComboBoxItem;
        if (choice?.Tag is not string raw
            || !Enum.TryParse(raw, out ShotSortKey key) || key == _view.Sort) return;
        SetView(_view.SortBy(key));
    }

    /// <summary>정렬 방향을 바꾼다.</summary>
    private void OnSortDirectionClick(object sender, RoutedEventArgs e)
        => SetView(_view with { Descending = !_view.Descending });

    /// <summary>별점 하한 선택이 바뀌면 보기에 적용한다.</summary>
    private void OnRatingChoice(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingView) return;
        var choice = RatingChoice.SelectedItem as ComboBoxItem;
        if (choice?.Tag is not string raw || !int.TryParse(raw, out var value)) return;
        SetView(_view with { MinRating = value });
    }

    /// <summary>검색어가 바뀌면 잠깐 미뤘다가 목록을 다시 거른다.</summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only while the box is empty.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_search == null)
        {
            _search = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _search.Tick += (_, _) =>
            {
                _search.Stop();
                // The list is refiltered only when the editor is hidden.
                if (Editor.Visibility != Visibility.Visible) ShowPlace(null);
            };
            // Closing the window stops any pending refilter.
            Closed += (_, _) => _search.Stop();
        }
        // Restarting the 150 ms timer means typing several letters causes only one refilter.
        _search.Stop();
        _search.Start();
    }

    /// <summary>보기 방식을 바꾼다.</summary>
    private void OnModeClick(object sender, RoutedEventArgs e)
    {
        if (_syncingView || sender is not FrameworkElement button
            || button.Tag is not string raw || !Enum.TryParse(raw, out ShotViewMode mode)) return;
        // A slider drag still in progress is flushed before the options are copied with the new
        // mode.
        _sizeDrag?.Flush();
        SetView(_view with { Mode = mode });
        // If the editor is showing its board, the gallery is shown again after the mode change.
        ShowGalleryIfBoard();
    }

    /// <summary>편집기가 밑판을 보이고 있으면 갤러리로 돌아간다.</summary>
    private void ShowGalleryIfBoard()
    {
        if (Editor.Visibility == Visibility.Visible && ShowingBoard) ShowGallery();
    }

    /// <summary>슬라이더를 놓을 때만 보기 설정을 고치고 저장한다.
    /// 마우스를 누르는 동안에는 화면만 따라간다.</summary>
    private void OnSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Value changes made while syncing, or before the window finishes initializing, are not
        // treated as user drags.
        if (_syncingView || !IsInitialized) return;
        // The coalescer is built once, with `ApplySizeDrag` for the pushed values and a final
        // `ApplyView` that saves, using a delay of 160.
        _sizeDrag ??= new DragCoalescer(Dispatcher, ApplySizeDrag,
            () => ApplyView(save: true, remode: false),
            delay: 160);
        _sizeDrag.Push(e.NewValue);
    }

    /// <summary>마우스를 누르는 동안에는 칸 크기만 고쳐 화면을 따라가게 하고 보기
    /// 설정은 놓을 때 한 번만 고쳐 저장한다.</summary>
    private void ApplySizeDrag(double size)
    {
        // Only the size, look and item view change here; thumbnail pixels, controls and saving
        // wait for the final `ApplyView`.
        _view = _view.WithSize(size);
        Look.Apply(_view);
        ShotItem.View = _view;
    }

    /// <summary>보기 크기를 한 칸씩 고친다.</summary>
    private void OnSizeStepClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button || button.Tag is not string tag || !_view.Sizable) return;
        var (min, max, value) = _view.SizeRange;
        // One step is an eighth of the range; with min 80 and max 400 the step is 40, and 380 plus
        // one step is clamped to 400.
        var step = (max - min) / 8;
        // Tag "1" grows the size; any other Tag shrinks it.
        SetView(_view.WithSize(Math.Clamp(value + (tag == "1" ? step : -step), min, max)));
    }

    private void OnViewMoreClick(object sender, RoutedEventArgs e)
    {
        var open = ViewMoreToggle.IsChecked == true;
        // The extra options panel simply follows the toggle's check state.
        ViewMore.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>모눈을 켜고 끈다.</summary>
    private void OnViewGridCheck(object sender, RoutedEventArgs e)
    {
        if (_syncingView) return;
        SetView(_view with { Grid = ViewGrid.IsChecked == true });

        // The panel is looked up once and cached; `FindPanel` may find none, which the null check
        // allows for.
        var panel = _panel ??= FindPanel(Gallery);
        panel?.InvalidateMeasure();
    }

    /// <summary>섬네일만 보이는 보기를 켜고 끈다.</summary>
    private void OnThumbsOnlyCheck(object sender, RoutedEventArgs e)
    {
        // Checked sets Info to "none", and unchecked sets it to "detail".
        if (!_syncingView) SetView(_view with { Info = ViewThumbsOnly.IsChecked == true ? "none" : "detail" });
    }

    private void OnKindFilterButtonClick(object sender, RoutedEventArgs e)
    {
        KindFilterPopup.IsOpen = !KindFilterPopup.IsOpen;
    }

    /// <summary>종류별 보기를 켜고 끈다.</summary>
    private void OnKindFilterClick(object sender, RoutedEventArgs e)
    {
        if (_syncingView || sender is not ToggleButton box || box.Tag is not string kind) return;
        // `ToggleKind` receives the kind and the box's new state and returns the next options.
        SetView(_view.ToggleKind(kind, box.IsChecked == true));
        // 설정이 받아들이지 않았으면 토글을 되돌린다.
        if (box.IsChecked != _view.Kinds.Contains(kind)) ApplyView(save: false, remode: false);
    }

    /// <summary>서브폴더까지 훑기를 켜고 끈다.</summary>
    private void OnViewDeepCheck(object sender, RoutedEventArgs e)
        => SetView(_view with { Deep = ViewDeep.IsChecked == true });
}
