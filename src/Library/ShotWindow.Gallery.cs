/*
 * Drives the gallery list of the shot window: column visibility, bulk ratings, Alt+wheel resizing,
 * middle-button panning, deferred selection with dragging files out, and dropping or pasting
 * files, images and web addresses into the shown folder. The mouse handlers share press fields
 * (_galleryPress, _pressedItem, _deferSelect) and pan fields (_panFrom, _panScroller,
 * _panStartOffset, _panButton, _panMoving). A button-down sets these fields, moves read them, and
 * the button-up or EndGalleryPan clears them. Copies and downloads register a cancellation source
 * with StartWork and must release it with one EndWork, so the single cancel button can stop all of
 * them. After files arrive, the change is recorded for Ctrl+Z, the gallery is refreshed or the
 * tree reloaded, and the status line reports the result.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
    public ShotLook Look { get; } = new();

    internal DragPick? GalleryPick => _galleryPick;

    /// <summary>컬럼 보이기/숨기기 팝업을 여닫는다.</summary>
    private void OnColumnFilterClick(object sender, RoutedEventArgs e) =>
        ColumnFilterPopup.IsOpen = !ColumnFilterPopup.IsOpen;

    /// <summary>체크 하나가 바뀌면 그에 맞는 숨김 집합으로 보기 설정을 갱신한다.</summary>
    private void OnColumnCheck(object sender, RoutedEventArgs e)
    {
        // Changes that arrive while _syncingView is set are ignored. The checkbox Tag carries the
        // column name the box controls.
        if (_syncingView || sender is not CheckBox { Tag: string column } box) return;
        // Builds a new ordinal set from the current hidden columns, so _view itself is not changed
        // and SetView receives a fresh record.
        var hidden = new HashSet<string>(_view.Hidden, StringComparer.Ordinal);
        if (box.IsChecked == true) hidden.Remove(column);
        else hidden.Add(column);
        SetView(_view with { Hidden = hidden });
    }

    /// <summary>지금 고른 그림들에 별점을 한 번에 매긴다.</summary>
    private void RateChosen(int stars)
    {
        // Takes a snapshot of the selection before ratings change, then writes all ratings with a
        // single FlushRatings call.
        var chosen = Gallery.SelectedItems.OfType<ShotItem>().ToList();
        foreach (var item in chosen) item.Rating = stars;
        FlushRatings();
        // With no selection nothing is reported. Zero stars means cleared; 3 stars on 2 items
        // reads "별점 ★★★ · 2장".
        if (chosen.Count > 0) StatusText.Text = stars == 0 ? $"별점 지움 · {chosen.Count}장" : $"별점 {new string('★', stars)} · {chosen.Count}장";
    }

    /// <summary>이벤트가 난 자리에서 보이는 칸의 항목을 꺼낸다.</summary>
    private ShotItem? ItemAt(object? source)
    {
        // ContainerFromElement climbs from the hit element to its ListBoxItem. It yields null for
        // non-visual sources or for points outside any row.
        return source is not DependencyObject dependency
            ? null
            : ItemsControl.ContainerFromElement(Gallery, dependency) is ListBoxItem { DataContext: ShotItem item } ? item : null;
    }

    /* 갤러리 안의 그림 끌기 — 안에서 옮기면 파일로, 밖 앱으로 나가면 그 끄기를 그대로 받아준다. */

    private void OnGalleryWheel(object sender, MouseWheelEventArgs e)
    {
        // Alt+휠만 — 그냥 돌리는 것은 목록을 내리는 일이다
        if (!_view.Sizable || Keyboard.Modifiers != ModifierKeys.Alt) return;
        // Marking the event handled stops the ListBox from also scrolling on the same wheel notch.
        e.Handled = true;
        WheelResize(e.Delta, e.GetPosition(Gallery).Y);
    }

    /// <summary>휠 한 칸만큼 그림 크기를 바꾸고, 마우스 아래 자리를 지킨다.</summary>
    internal void WheelResize(int delta, double mouseY)
    {
        // The next size comes from the current slider value, the wheel delta and the slider's own
        // range.
        var next = ExplorerLook.WheelSize(SizeSlider.Value, delta, SizeSlider.Minimum, SizeSlider.Maximum);
        if (next == SizeSlider.Value) return; // 위·아래 끝에서는 할 일이 없다
        // The resize runs inside Keep, which gets the gallery's ScrollViewer and the pointer's Y,
        // so the row under the mouse stays in place while sizes change.
        ScrollAnchor.Keep(VisualFind.Child<ScrollViewer>(Gallery), mouseY, () =>
        {
            SizeSlider.Value = next;
            _sizeDrag?.ApplyNow(); // 미루지 않고 바로 그린다
        });
    }

    /* 가운데 버튼을 안 떼고 끌어 휠 — 우클릭 메뉴가 끌어다 놓기를 삼키지 않게 우클릭은 쓰지 않는다. */

    private void OnGalleryPanDown(object sender, MouseButtonEventArgs e)
    {
        // Only a middle press starts a pan. It is ignored while a drag pick is active or while the
        // gallery already holds the mouse capture.
        if (e.ChangedButton != MouseButton.Middle || (_galleryPick?.IsActive ?? false) || Gallery.IsMouseCaptured) return;
        if (VisualFind.Child<ScrollViewer>(Gallery) is not { } scroller) return;
        _panScroller = scroller;
        _panFrom = e.GetPosition(Gallery);
        // Remembers the starting offset so each move sets an absolute offset from the start rather
        // than adding small steps.
        _panStartOffset = scroller.VerticalOffset;
        _panButton = e.ChangedButton;
        _panMoving = false;
        e.Handled = true;
        // Capture keeps move and release events coming even if the pointer leaves the gallery.
        Gallery.CaptureMouse();
    }

    private void OnGalleryPanMove(object sender, MouseEventArgs e)
    {
        if (_panFrom is not { } from || _panScroller is not { } scroller) return;
        var here = e.GetPosition(Gallery);
        e.Handled = true;
        // Until the pointer travels the system drag distance vertically, nothing scrolls. After
        // that, every move scrolls.
        if (!_panMoving && Math.Abs(here.Y - from.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if (!_panMoving) { _panMoving = true; Mouse.OverrideCursor = Cursors.SizeAll; }
        // Content follows the pointer: from offset 100, dragging down 30 px gives 70. The value is
        // floored at 0.
        scroller.ScrollToVerticalOffset(Math.Max(0, _panStartOffset - (here.Y - from.Y)));
    }

    private void OnGalleryPanUp(object sender, MouseButtonEventArgs e)
    {
        // Only the button that started the pan can end it.
        if (_panFrom is null || e.ChangedButton != _panButton) return;
        e.Handled = true;
        Gallery.ReleaseMouseCapture();
        EndGalleryPan();
    }

    /// <summary>Esc 로 고른 것을 모두 풀어 준다.</summary>
    private void OnGalleryEscape(object sender, KeyEventArgs e)
    {
        // Esc clears the selection only with no modifiers and only when something is selected,
        // otherwise the key passes on.
        if (e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None || Gallery.SelectedItems.Count == 0) return;
        e.Handled = true;
        Gallery.UnselectAll();
    }

    /// <summary>
    /// Resets the pan fields and the cursor but does not release capture; OnGalleryPanUp releases
    /// it first.
    /// </summary>
    private void EndGalleryPan()
    {
        if (_panFrom is null) return; // 두 번 불려도 복원이 두 번 돌지 않는다
        _panFrom = null;
        _panScroller = null;
        _panMoving = false;
        Mouse.OverrideCursor = null;
    }

    /* 고름 — 끄려다 눌러 몰려 있던 선택이 놓는 순간 사라지지 않게 그때까지는 좁히지 않는다. */

    private void OnGalleryMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Every press starts with cleared press state, so nothing from an earlier click survives.
        _galleryPress = null;
        _deferSelect = false;
        if (e.ClickCount > 1 || e.OriginalSource is DependencyObject source && FindAncestor<StarRating>(source) is not null) return; // 둘째 클릭과 별점 칸 위의 클릭은 여기서 다루지 않는다
        var pressed = ItemAt(e.OriginalSource);
        if (pressed is null) return;
        _galleryPress = e.GetPosition(Gallery);
        _pressedItem = pressed;
        // Selection is deferred only for a plain click on an item that is already part of a
        // multi-selection. Any other click lets the ListBox select as usual.
        if (Keyboard.Modifiers != ModifierKeys.None || Gallery.SelectedItems.Count <= 1 || !Gallery.SelectedItems.Contains(pressed)) return;
        _deferSelect = true;
        // Handling the event stops the ListBox from narrowing the selection now. It also skips the
        // ListBox's own focus step, hence the explicit Focus.
        e.Handled = true; // 이 자리에서는 정하지 않지만 키보드 초점은 모아 둔다
        Gallery.Focus();
    }

    private void OnGalleryMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Reaching here with the deferral still set means no drag began, so the pressed item
        // becomes the only selection.
        if (_deferSelect && _pressedItem is { } item)
        {
            Gallery.SelectedItems.Clear();
            Gallery.SelectedItem = item; // 움직임이 없었으니 끌어다 놓기는 시작되지 않았다 — 이제 혼자만 고른다
        }
        _deferSelect = false;
        _galleryPress = null;
    }

    private void OnGalleryMouseMove(object sender, MouseEventArgs e)
    {
        // Needs a recorded press over an item and the left button still down.
        if (_galleryPress is not { } press || e.LeftButton != MouseButtonState.Pressed) return;
        var here = e.GetPosition(Gallery);
        if (Math.Abs(here.X - press.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(here.Y - press.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Clearing the press allows one drag per press. Dropping the deferral keeps the whole
        // multi-selection for the drag.
        _galleryPress = null;
        _deferSelect = false;
        var paths = Gallery.SelectedItems.OfType<ShotItem>().Select(i => i.Path).ToArray();
        // If the selection is empty, the pressed item alone is dragged.
        if (paths.Length == 0 && _pressedItem is { } only) paths = [only.Path];
        if (paths.Length == 0) return;
        ShowTabBand(true); // 옮길 수 있음 — 트리에 놓이면 그 띠 강조가 뜬다
        try
        {
            // The drag data carries the paths both as a file drop and in PathsFormat, which the
            // gallery's own drop handlers use to recognise an internal drag. The finally clears
            // the highlights once Start returns.
            FileDrag.Start(Gallery, FileDrag.Data(paths, data => data.SetData(PathsFormat, paths)));
        }
        finally
        {
            ClearTreeDrop(); // 드래그가 끝나면 강조를 치운다
            ShowTabBand(false);
        }
    }

    /// <summary>
    /// Internal drags and an open editor get None. Outside files take whatever effect
    /// FileDrag.FromOutside picks, and web content gets Copy.
    /// </summary>
    private void OnGalleryDragOver(object sender, DragEventArgs e)
    {
        // 편집창이 화면에 있을 때는 맞지 않는다 — 드롭·붙이기는 편집창이 받는다.
        e.Effects = e.Data.GetDataPresent(PathsFormat) || Editor.Visibility == Visibility.Visible
            ? DragDropEffects.None
            : e.Data.GetDataPresent(DataFormats.FileDrop)
                ? FileDrag.FromOutside(e)
                : WebDrop.From(e.Data) is not null
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnGalleryDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetDataPresent(PathsFormat)) return; // 갤러리 안에서 끈 것은 여기서 받지 않는다
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } dropped)
        {
            // The array, target folder and move flag are all read now, so the deferred call never
            // touches the drag data after the drop returns.
            var copied = (string[])dropped.Clone();
            var target = GalleryFolder;
            var move = FileDrag.FromOutside(e) == DragDropEffects.Move;
            _ = Dispatcher.BeginInvoke(() => CopyIn(copied, target, move: move)); // 끌기 세션이 닫힌 뒤에 옮기거나 복사한다
            return;
        }
        if (WebDrop.From(e.Data) is { } web) ReceiveWeb(web, GalleryFolder);
    }

    /// <summary>갤러리가 화면에 놓여 있는 폴더 — 한 폴더로 좁혀 보는 중이면 그 폴더.</summary>
    private string GalleryFolder
    {
        get
        {
            // Falls back to the save folder when no folder is shown or the shown one is no longer
            // found in the scan.
            var shown = _shownFolder;
            var node = shown is null ? null : _scan?.Find(shown);
            return node is null ? SaveFolder : node.FullPath;
        }
    }

    /// <summary>붙이기 — 파일·그림·그림 주소, 그밖은 말한다.</summary>
    private void PasteInto(string folder)
    {
        System.Windows.IDataObject? data;
        // A busy clipboard throws COMException; the user is asked to try again.
        try { data = Clipboard.GetDataObject(); }
        catch (COMException) { StatusText.Text = "클립보드가 바빠 붙이지 못했습니다 · 다시 눌러 주세요"; return; }
        if (data is null) return;
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } copied)
        {
            // If PasteCut returns false, the cut files are copied instead.
            if (IsCut(data) && PasteCut(copied, folder)) return; // 파일 탐색기에서 잘라 온 것
            CopyIn(copied, folder);
            return;
        }
        var images = ShotEditor.ImagesIn(data);
        if (images.Count == 0 && WebDrop.From(data) is { } web) { ReceiveWeb(web, folder); return; } // 그림 주소를 복사해 왔다
        if (images.Count == 0)
        {
            StatusText.Text = "클립보드에 붙일 그림이나 파일이 없습니다";
            return;
        }
        var written = new List<string>();
        string? problem = null;
        try
        {
            // One timestamp is shared by all images pasted in this call.
            var when = DateTime.Now;
            foreach (var png in images) written.Add(LibraryFiles.WritePasted(png, folder, when));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = FileErrors.Describe(ex);
            StatusText.Text = "붙이지 못했습니다 · " + problem;
        }
        // Partial success still counts: written files are recorded and shown, and the error is
        // appended to the status.
        if (written.Count == 0) return;
        RecordCreated("붙여넣기", written, null); // 붙인 것은 Ctrl+Z 로 거둘 수 있어야 한다
        Refresh(written, written[written.Count - 1]);
        // Three pasted files show the last name followed by "외 2장".
        StatusText.Text = "붙였습니다 · " + Path.GetFileName(written[written.Count - 1]) + (written.Count > 1 ? $" 외 {written.Count - 1}장" : "");
        if (problem is not null) StatusText.Text += " · 나머지는 붙이지 못했습니다 · " + problem;
    }

    /// <summary>파일을 폴더로 복사하거나 옮긴다 — 붙이기와 끌어다 놓기가 함께 쓴다.</summary>
    private async void CopyIn(IEnumerable<string> paths, string folder, (FolderNode Node, string Before, bool AsSub)? place = null, bool move = false)
    {
        // 끌어온 목록에는 그림 말고도 폴더·보드가 섞인다
        var wanted = paths.Where(p => Directory.Exists(p) || File.Exists(p) && IsImagePath(p)).ToList();
        if (wanted.Count == 0) { StatusText.Text = "그림 · 영상 파일, 보드(.axb), 폴더만 넣을 수 있습니다"; return; }
        // With Skip, clashing names are removed. Other choices keep the list, and replaced is
        // passed to the undo records.
        var choice = AskClash(wanted, folder, out var replaced, out var problem);
        if (choice == ClashChoice.Skip) wanted = WithoutClashes(wanted, folder).ToList();
        if (wanted.Count == 0) { StatusText.Text = "건너뛰었습니다"; return; }
        var where = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        var doing = move ? "옮기는" : "복사하는";
        var total = wanted.Count;
        StatusText.Text = $"{where} 폴더로 {doing} 중 · 0/{total}";
        // Progress is reported on the window's dispatcher, so the background copy can update the
        // status text.
        var progress = UiProgress(n => StatusText.Text = $"{where} 폴더로 {doing} 중 · {n}/{total}");
        var work = StartWork();
        List<LibraryFiles.Outcome> outcomes;
        // The folder is created inside the background work. Moves keep both files on a name clash.
        try { outcomes = await OffUi(() => { Directory.CreateDirectory(folder); return move ? LibraryFiles.MoveInto(wanted, folder, keepBoth: true, progress, work.Token) : LibraryFiles.CopyInto(wanted, folder, progress, work.Token); }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { EndWork(work); StatusText.Text = "복사하지 못했습니다 · " + FileErrors.Describe(ex); return; }
        var aborted = EndWork(work);
        // An outcome with a To path succeeded; only those are recorded and shown.
        var copied = outcomes.Where(r => r.To is not null).Select(r => r.To!).ToList();
        if (move)
        {
            RecordMoves("옮기기", outcomes.Where(r => r.To is not null).Select(r => (r.From, r.To!)), replaced);
        }
        else
        {
            RecordCreated("복사", copied, replaced);
        }
        // When a tree position was given, the new names are written into the node's order next to
        // its known children, saved, and the tree reloaded.
        if (place is { } at && copied.Count > 0 && _state is { } state)
        {
            var children = TreeFiles().TryGetValue(at.Node.FullPath, out var seen) ? seen : [];
            FolderRows.Place(at.Node, state, copied.Select(Path.GetFileName).ToList(), at.Before, at.AsSub, children);
            state.Save();
            Reload(); // 자리를 적은 뒤 다시 읽는다
        }
        else if (place is not null || copied.Any(Directory.Exists)) Reload(); // 폴더가 섞였으면 트리를 다시 읽는다
        else Refresh(copied, null);
        var failed = outcomes.Where(r => r.Error is not null).ToList();
        StatusText.Text = $"{copied.Count}건을 {Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))} 폴더로 {(move ? "옮겼습니다" : "복사했습니다")}"
            + (failed.Count > 0 ? $" · {failed.Count}건 실패 — {failed[0].Error}" : "")
            + (aborted ? $" · 그만뒀습니다({total - outcomes.Count}건 남김 · Ctrl+Z 로 되돌리기)" : "")
            + (problem is not null ? " · " + problem : "");
    }

    /// <summary>그림 주소나 영상 주소를 받아 폴더에 저장한다.</summary>
    private async void ReceiveWeb(WebDrop drop, string folder, (FolderNode Node, string Before, bool AsSub)? place = null)
    {
        string path;
        // _webBusy counts downloads in flight and is decremented on every exit path below.
        _webBusy++;
        var what = drop.Page is null ? "그림" : "영상";
        StatusText.Text = what + "을 받는 중…" + Together();
        var work = StartWork();
        var token = work.Token;
        try
        {
            if (drop.Page is { } page) // 영상 주소 — 배경에서 받고 진행을 보인다
            {
                var progress = new Progress<double>(p => StatusText.Text = $"영상을 받는 중 · {p:0}%" + Together());
                // If the video fetch throws IOException for a non-YouTube page that also carried
                // images, and YtDlp returns non-null, the carried image is saved instead.
                try { path = await WebDrop.FetchVideoAsync(page, folder, progress, token); }
                catch (IOException) when (WebDrop.YouTubeId(page) is null && drop.Images.Count > 0 && WebDrop.YtDlp() is not null)
                {
                    path = await drop.SaveImageAsync(folder, token); // 영상이 아닌 주소 — 실려 온 그림으로 받는다
                }
            }
            else path = await drop.SaveImageAsync(folder, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _webBusy--;
            EndWork(work);
            StatusText.Text = what + " 받기를 그만뒀습니다" + Busy();
            return;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or TaskCanceledException or Win32Exception)
        {
            _webBusy--;
            EndWork(work);
            StatusText.Text = what + "을 받지 못했습니다 · " + FileErrors.Describe(ex) + Busy();
            return;
        }
        _webBusy--;
        EndWork(work);
        RecordCreated("받기", [path], null); // 받은 파일도 Ctrl+Z 로 거둘 수 있게
        if (place is { } at && _state is { } state)
        {
            var children = TreeFiles().TryGetValue(at.Node.FullPath, out var seen) ? seen : [];
            FolderRows.Place(at.Node, state, [Path.GetFileName(path)], at.Before, at.AsSub, children);
            state.Save();
            Reload(path);
        }
        else Refresh([path], path);
        StatusText.Text = "받았습니다 · " + Path.GetFileName(path) + Busy();
    }

    /// <summary>
    /// Adds the total only when more than one download is running.
    /// </summary>
    private string Together() => _webBusy > 1 ? $" · 모두 {_webBusy}건 받는 중" : "";
    /// <summary>
    /// Called after the decrement, so it reports the downloads still left.
    /// </summary>
    private string Busy() => _webBusy > 0 ? $" · 아직 {_webBusy}건 받는 중" : "";

    /// <summary>배경에서 일한 뒤 창으로 돌아온다 — 시험기(InlineWork)는 그 자리에서 끝까지 돌린다.</summary>
    private static Task<T> OffUi<T>(Func<T> work) =>
        InlineWork ? Task.FromResult(work()) : Task.Run(work);

    private IProgress<int> UiProgress(Action<int> show) => new DispatcherProgress(Dispatcher, show);

    /// <summary>배경 일을 시작하고 그만두기 단추를 켠다.</summary>
    private CancellationTokenSource StartWork()
    {
        // Each background job gets its own source, kept in _works until EndWork.
        var work = new CancellationTokenSource();
        _works.Add(work);
        StatusCancel.Visibility = Visibility.Visible;
        return work;
    }

    /// <summary>일이 끝났다(마치거나 그만두었거나) — 그만두었는지를 돌려준다.</summary>
    private bool EndWork(CancellationTokenSource work)
    {
        // Reads the cancel flag before disposing, because the flag is what the caller reports.
        var aborted = work.IsCancellationRequested;
        _works.Remove(work);
        work.Dispose();
        // The cancel button hides only when the last job ends.
        if (_works.Count == 0) StatusCancel.Visibility = Visibility.Collapsed;
        return aborted;
    }

    private void OnStatusCancel(object sender, RoutedEventArgs e)
    {
        // Cancels every job, working from a copy of the list.
        foreach (var work in _works.ToList()) work.Cancel(); // 받기가 여럿이면 모두 그만둔다
        StatusText.Text = "그만두는 중…";
    }

    internal static bool IsVideoPath(string path) => MediaFolders.IsListedVideo(path);

    /// <summary>항목 종류 — 보드(.axb)는 "canvas", 영상은 "video", 나머지는 "image".</summary>
    internal static string KindOf(string path) => ShotBoards.IsBoardFile(path) ? "canvas" : IsVideoPath(path) ? "video" : "image";

    private static string SaveFolder => ShotWorkspace.Folder;

}
