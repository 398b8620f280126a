/*
 * Handles file actions in the window's image gallery: the right-click menu, copying images or
 * paths to the clipboard, sending files to the recycle bin with undo, renaming, and choosing or
 * opening the save folder. Trash and rename first wait for pending board and capture writes, then
 * change files, then update shared state (`_state`, `_shownFolder`, open sessions, tabs) and
 * refresh the gallery. Renames and outside moves go through `Moved` and `FollowMove`, which rebase
 * the shown folder, open sessions, the board setting and the capture folder onto the new location.
 * New captures arrive through `ShowTaken` or `ShowUnsaved`, which defer themselves until the
 * window is loaded and then refresh the gallery or open an editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace EVRARO
{
    public partial class ShotWindow : Window
    {
        /// <summary>
        /// The one context menu is cleared and rebuilt on every opening. A click on an item
        /// container gets the item menu for the current selection, and a click anywhere else gets
        /// the menu for the shown folder.
        /// </summary>
        private void OnGalleryMenu(object sender, ContextMenuEventArgs e)
        {
            var menu = Gallery.ContextMenu;
            menu.Items.Clear();
            // Only a click whose source sits inside a `ListBoxItem` of `Gallery` counts as an item
            // click, so a click on empty gallery space falls through to the folder menu.
            var item = e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(Gallery, source) is ListBoxItem ? Chosen : null;
            if (item != null)
            {
                var chosen = Gallery.SelectedItems.OfType<ShotItem>().ToList();
                // The count suffix appears only when more than one item is selected; with 3
                // selected, " (3개)" is added to the rating, copy-path and trash labels.
                var many = chosen.Count > 1 ? $" ({chosen.Count}개)" : "";

                menu.Items.Add(AxToolbar.MenuLine("탐색기에서 보기", "Icon.FolderOpen", () => ShellReveal.Reveal(new[] { item.Path })));
                menu.Items.Add(new Separator());
                // The label and icon of the open line depend on the item kind: board, then video,
                // otherwise a still image.
                menu.Items.Add(AxToolbar.MenuLine(item.IsBoard ? "캔버스 열기" : item.IsVideo ? "재생" : "작도", item.IsBoard ? "Icon.Edit" : item.IsVideo ? "Icon.Play" : "Icon.Arrow", () => OpenEditor(item.Path), shortcut: "Enter"));
                // A new canvas is offered only while the item's folder can still be found in the
                // current scan.
                var folder = _scan?.Find(item.Folder);
                if (folder != null)
                    menu.Items.Add(AxToolbar.MenuLine("새 캔버스 만들기", "Icon.Pen", () => NewCanvas(folder)));
                // The clipboard copy is offered only for still images, since `CopyFile` decodes
                // the file as a bitmap.
                if (!item.IsBoard && !item.IsVideo)
                    menu.Items.Add(AxToolbar.MenuLine("클립보드에 복사", "Icon.Copy", () => CopyFile(item.Path), shortcut: "Ctrl+C"));
                var rate = new MenuItem { Header = "별점" + many, InputGestureText = "0~5" };
                // Builds six entries, counting down from 5 to 0. For example, k = 3 shows three
                // filled and two empty stars, and 0 is the clear entry.
                for (int k = 5; k >= 0; k--)
                {
                    // A C# `for` loop has one shared `k`, so each command needs its own copy.
                    // Without it, every entry would see the value `k` has after the loop ends.
                    var value = k;
                    rate.Items.Add(new MenuItem { Header = k == 0 ? "지우기" : new string('★', k) + new string('☆', 5 - k), Command = new RelayCommand(() => RateChosen(value)) });
                }
                menu.Items.Add(rate);
                menu.Items.Add(new Separator());
                // Renaming is offered only when exactly one item is selected.
                if (chosen.Count == 1)
                    menu.Items.Add(AxToolbar.MenuLine("이름 바꾸기", "Icon.Edit", () => RenameItem(item), shortcut: "F2"));
                // Uses the selection captured when the menu opened, not the selection at click
                // time.
                menu.Items.Add(AxToolbar.MenuLine("경로 복사" + many, "Icon.Link", () => CopyPaths(chosen.Select(i => i.Path))));
                menu.Items.Add(new Separator());
                menu.Items.Add(Danger(AxToolbar.MenuLine("휴지통으로 보내기" + many, "Icon.Trash", TrashChosen, shortcut: "Delete")));
                AddSendLine(menu, GallerySendPaths());
            }
            else
            {
                var here = ShownFolderNode();
                if (here == null)
                {
                    // Marking the event handled stops an empty menu from opening when no folder is
                    // shown.
                    e.Handled = true;
                    return;
                }
                menu.Items.Add(AxToolbar.MenuLine("탐색기에서 보기", "Icon.FolderOpen", () => ShellReveal.Reveal(new[] { here.FullPath })));
                menu.Items.Add(AxToolbar.MenuLine("새 캔버스 만들기", "Icon.Pen", () => NewCanvas(here)));
            }
        }

        /// <summary>
        /// Changes the item's color in place and returns the same item, so the call can wrap a menu
        /// line inline.
        /// </summary>
        internal static MenuItem Danger(MenuItem item)
        {
            item.Foreground = new SolidColorBrush(Color.FromRgb(255, 92, 92));
            return item;
        }

        /// <summary>지금 보는 폴더의 노드 — 잃었으면 전체 폴더.</summary>
        private FolderNode ShownFolderNode() => _shownFolder == null ? null : _scan?.Find(_shownFolder) ?? _scan?.Tree;

        /// <summary>
        /// `OnLoad` makes `EndInit` read the whole file into memory so the file is not kept open,
        /// and `Freeze` makes the bitmap read-only. Decode and clipboard errors are shown on the
        /// status line instead of being thrown.
        /// </summary>
        private void CopyFile(string path)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                if (TryCopy(image)) StatusText.Text = "클립보드에 복사 · " + Path.GetFileName(path);
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or System.Runtime.InteropServices.ExternalException)
            {
                StatusText.Text = "열지 못했습니다 · " + FileErrors.Describe(ex);
            }
        }

        /// <summary>
        /// On success the caller writes the status message. On failure this writes a retry hint and
        /// returns false.
        /// </summary>
        private bool TryCopy(BitmapSource image)
        {
            if (ShotTaker.TryCopy(image)) return true;
            StatusText.Text = "클립보드가 바빠 복사하지 못했습니다 · 다시 눌러 주세요";
            return false;
        }

        /// <summary>
        /// Puts one path on each line. A `COMException` from a busy clipboard becomes a status
        /// message.
        /// </summary>
        private void CopyPaths(IEnumerable<string> paths)
        {
            try
            {
                Clipboard.SetText(string.Join(Environment.NewLine, paths));
                StatusText.Text = "경로를 복사했습니다";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                StatusText.Text = "클립보드가 바빠 복사하지 못했습니다 · 다시 눌러 주세요";
            }
        }

        /// <summary>
        /// Always drops the file's tab. The editor closes only if it is visible, is not showing a
        /// board, and its session path matches `path`.
        /// </summary>
        private void CloseIfShowing(string path)
        {
            DropTab(path);
            if (Editor.Visibility != Visibility.Visible || ShowingBoard) return;
            var now = _session?.Path;
            if (now != null && SamePath(now, path)) CloseEditor();
        }

        /// <summary>
        /// Runs from a menu action. No undo step is pushed when nothing went to the recycle bin.
        /// </summary>
        private async void TrashChosen()
        {
            var deleted = await TrashFiles(Gallery.SelectedItems.OfType<ShotItem>().Select(i => i.Path).ToList());
            if (deleted.Count == 0) return;
            PushUndo(new FileOp("휴지통으로 보내기", Array.Empty<(string, string)>(), Array.Empty<string>(), deleted));
            // Adds the undo hint to the summary that `TrashFiles` already wrote.
            StatusText.Text += " · Ctrl+Z 로 되돌리기";
        }

        /// <summary>
        /// 파일과 동반 파일(영상의 확인용 스틸·구간 파일, 보드의 백업)을 휴지통으로 보낸다.
        /// 보낸 경로를 돌려준다. 동반 파일이 같이 가도 도로 늘지 않고, 없는 경로는 오류가 아니다.
        /// </summary>
        private async Task<List<string>> TrashFiles(List<string> paths)
        {
            // An empty request returns at once without touching the status line.
            if (paths.Count == 0) return new();
            var targets = new List<string>();
            foreach (var path in paths)
            {
                // A dirty open board is saved before it is trashed. If that save fails, the whole
                // request stops and nothing is sent, including paths that were already checked.
                if (ShotBoards.IsBoardFile(path))
                {
                    var session = ShotWorkspace.Find(path);
                    if (session != null && session.Dirty && !ShotBoards.Save(session, out var problem))
                    {
                        StatusText.Text = "보드를 저장하지 못해 휴지통으로 보내지 않았습니다 · " + problem;
                        return new();
                    }
                    ShotBoards.WaitWrites(path);
                }
                // Waits for any capture save before a path is queued, so a file is not trashed
                // while it is being written.
                WaitCaptureSave();
                targets.Add(path);
                // 구간을 모를 때의 이름표 찾기가 휴지통으로 간 이름뿐 아니라, 새로 쓰이려다 멈춘 이름까지 막게 같이 보낸다 — 여기는 삭제 대상에만 쓴다.
                if (IsVideoPath(path)) targets.AddRange(MediaFolders.CompanionsForDelete(path));
            }
            // The count shown here is the number of requested paths, not the targets with
            // companions added.
            StatusText.Text = $"휴지통으로 보내는 중 · {paths.Count}개";

            // `gone` matches sent paths without regard to case. The requested paths below go
            // through `GetFullPath` before each lookup.
            var (sent, failed, deleted) = await RecycleBin.SendManyAsync(targets, this);
            var gone = new HashSet<string>(sent, StringComparer.OrdinalIgnoreCase);
            if (_openingPath is var opening && opening.HasValue && gone.Contains(Path.GetFullPath(opening.Value.Path))) _openGeneration++;
            int done = 0;
            // Only requested paths that were actually sent are handled here; companion files are
            // not. `done` counts these handled paths.
            foreach (var path in paths.Where(p => gone.Contains(Path.GetFullPath(p))))
            {
                // For a non-board file that went to the bin rather than being deleted outright, an
                // unsaved edit is kept so `RestoreTrashedEdit` can bring it back.
                if (!ShotBoards.IsBoardFile(path) && !deleted.Contains(Path.GetFullPath(path), StringComparer.OrdinalIgnoreCase))
                {
                    var open = ShotWorkspace.Find(path);
                    if (open != null && open.Dirty) KeepTrashedEdit(open);
                }
                // Boards are forgotten, and other files have their tab and editor closed.
                if (ShotBoards.IsBoardFile(path)) ForgetBoard(path);
                else CloseIfShowing(path);
                ForgetDeleted(path);
                _state?.Removed(path);
                done++;
            }
            // State is saved once after the loop, not once per file.
            _state?.Save();
            Refresh(paths);
            // With failures, the message gives the number done, the number failed and only the
            // first error.
            StatusText.Text = failed.Count == 0 ? $"휴지통으로 {done}장" : $"휴지통으로 {done}장 · {failed.Count}개 못 함 · {failed[0].Error}";
            // Leaves out permanently deleted paths, so undo covers only what can be recovered. The
            // list may include companion files.
            return sent.Where(p => !deleted.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>휴지통으로 보낸 파일의, 저장되지 않은 편집본을 남겨 둔다.</summary>
        private void KeepTrashedEdit(ShotSession session)
        {
            // Keeps at most 8 sessions. A ninth entry pushes out the oldest one.
            _trashedEdits.Add(session);
            if (_trashedEdits.Count > 8) _trashedEdits.RemoveAt(0);
        }

        /// <summary>
        /// `path` may be a file or a folder. Every kept session inside it goes back to the
        /// workspace with recovery scheduled. `ToList` takes a snapshot because the loop removes
        /// entries from `_trashedEdits`.
        /// </summary>
        private void RestoreTrashedEdit(string path)
        {
            foreach (var session in _trashedEdits.Where(s => s.Path != null && LibraryFiles.Inside(path, s.Path)).ToList())
            {
                _trashedEdits.Remove(session);
                ShotWorkspace.Keep(session);
                ShotWorkspace.Recovery.Schedule(session);
            }
        }

        /// <summary>
        /// The dialog is seeded with the name without its extension, and a null answer means the
        /// user cancelled.
        /// </summary>
        private void RenameItem(ShotItem item)
        {
            var typed = NameInputDialog.Ask(this, "이름 바꾸기", "새 이름", Path.GetFileNameWithoutExtension(item.Path), Path.GetExtension(item.Path));
            if (typed != null) RenameFile(item.Path, typed);
        }

        private void RenameFile(string path, string typed)
        {
            // A typed extension matching the current one (any case) is removed. For example,
            // "a.png" for "b.PNG" becomes "a", while "a.jpg" stays whole as the new name.
            var name = string.Equals(Path.GetExtension(typed), Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(typed) : typed;
            // A blank name or an unchanged name does nothing.
            if (string.IsNullOrWhiteSpace(name) || name == Path.GetFileNameWithoutExtension(path)) return;
            // A non-board file whose new name would read as an old-style board is refused before
            // anything changes on disk.
            if (!ShotBoards.IsBoardFile(path) && ShotBoards.IsLegacyBoard(name.Trim() + Path.GetExtension(path)))
            { StatusText.Text = "\"보드 \" 로 시작하는 PNG 이름은 옛 보드 파일로 읽힙니다 · 다른 이름을 적어 주세요"; return; }
            // All board writes and any capture save are finished first, so no write lands at the
            // old name after the rename.
            ShotBoards.WaitAll();
            WaitCaptureSave();
            try
            {
                // `Rename` returns the new full path. The move is then followed and saved,
                // recorded for undo, and both old and new paths are refreshed with the new one
                // selected.
                var to = LibraryFiles.Rename(path, name);
                Moved(path, to);
                RecordMoves("이름 바꾸기", new[] { (path, to) });
                Refresh(new[] { path, to }, to);
                RevealInTree(to);
                StatusText.Text = "이름을 바꿨습니다 · " + System.IO.Path.GetFileName(to);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = "이름을 바꾸지 못했습니다 · " + FileErrors.Describe(ex);
            }
        }

        /// <summary>바깥에서 옮겨진 파일·폴더를 따라간다 — 새 자리가 있을 때만, 상태는 곧 저장한다.</summary>
        private void MovedOutside(string from, string to)
        {
            // The move is ignored unless something exists at the new location. State is saved
            // later instead of immediately.
            if (!System.IO.File.Exists(to) && !System.IO.Directory.Exists(to)) return;
            Moved(new[] { (from, to) }, save: false);
            if (_state?.Dirty == true) SaveStateSoon();
        }

        private void Moved(string from, string to) => Moved(new[] { (from, to) }, save: true);

        /// <summary>
        /// Moves are followed in the given order. Then tab names are refreshed once, the state
        /// records all moves, and the title is updated if the current session is the board.
        /// </summary>
        private void Moved(IReadOnlyCollection<(string From, string To)> moves, bool save = true)
        {
            if (moves.Count == 0) return;
            foreach (var (from, to) in moves) FollowMove(from, to);
            RefreshTabNames();
            _state?.Moved(moves);
            if (save) _state?.Save();
            if (_board != null && _session == _board) UpdateTitle();
        }

        /// <summary>옮긴 것을 따라 보던 폴더·열린 편집판·보드 자리·캡처 폴더를 새 자리로 잇는다.</summary>
        private void FollowMove(string from, string to)
        {
            // `_shownFolder` is relative with '/' separators. If shown "a/b/c" and was "a/b", a
            // move to "x" gives "x/c". The "/" check stops "a/bc" from matching "a/b". An empty
            // relative path (the root) is never rebased.
            if (_shownFolder != null)
            {
                var was = _state?.RelativeOf(from);
                if (was is { Length: > 0 })
                {
                    var now = _state.RelativeOf(to);
                    if (now != null && (_shownFolder.Equals(was, StringComparison.OrdinalIgnoreCase) || _shownFolder.StartsWith(was + "/", StringComparison.OrdinalIgnoreCase)))
                        _shownFolder = now + _shownFolder[was.Length..];
                }
            }
            ShotWorkspace.Moved(from, to);
            var boardPath = ShotHost.Shot.ShotBoard;
            // If the board file itself moved, the setting becomes `to`; if a folder containing it
            // moved, its relative path is joined onto `to`. A failed settings write leaves the old
            // value.
            if (boardPath != null && LibraryFiles.Inside(from, boardPath))
            {
                var here = Path.Combine(to, Path.GetRelativePath(from, boardPath));
                try { ShotHost.Shot.SetShotBoard(string.Equals(Path.GetFullPath(boardPath), Path.GetFullPath(from), StringComparison.OrdinalIgnoreCase) ? to : here); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            FollowCaptureFolder(from, to);
        }

        /// <summary>캡처 폴더가 그 이동 안에 있었으면 자리를 따라간다.</summary>
        private void FollowCaptureFolder(string from, string to)
        {
            // Uses the same rebase as the board. `MarkCaptureFolder` runs even when writing the
            // setting failed.
            var capture = ShotHost.Common.ShotCapture;
            if (capture == null || !LibraryFiles.Inside(from, capture)) return;
            try { ShotHost.Common.SetShotCapture(Path.Combine(to, Path.GetRelativePath(from, capture))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            MarkCaptureFolder();
        }

        /// <summary>
        /// Region capture; the second flag on the next line repeats the last region.
        /// </summary>
        private async void OnRegionClick(object sender, RoutedEventArgs e) => await CaptureAsync(true);
        private async void OnLastRegionClick(object sender, RoutedEventArgs e) => await CaptureAsync(true, true);
        private void OnNoSaveClick(object sender, RoutedEventArgs e) => SetCaptureToggle(NoSaveToggle, ShotHost.Shot.SetShotNoSave);
        private void OnNoPointerClick(object sender, RoutedEventArgs e) => SetCaptureToggle(NoPointerToggle, ShotHost.Shot.SetShotNoPointer);

        /// <summary>
        /// The click has already flipped the toggle. If the setting can't be written, the toggle is
        /// flipped back so it still matches the stored setting.
        /// </summary>
        private void SetCaptureToggle(System.Windows.Controls.Primitives.ToggleButton toggle, Action<bool> commit)
        {
            bool on = toggle.IsChecked == true;
            try { commit(on); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                toggle.IsChecked = !on;
                StatusText.Text = "설정을 적지 못했습니다 · " + FileErrors.Describe(ex);
                return;
            }
            StatusText.Text = toggle == NoSaveToggle
                ? on ? "저장 끄기 켜짐 · 찍어도 캡처 폴더에 쓰지 않고 클립보드에만 넣습니다" : "저장 끄기 꺼짐 · 찍으면 캡처 폴더에 저장합니다"
                : on ? "마우스 포인터 끄기 켜짐 · 포인터 없이 찍습니다" : "마우스 포인터 끄기 꺼짐 · 포인터도 함께 찍습니다";
        }

        /// <summary>
        /// Syncs both toggles from the stored settings.
        /// </summary>
        private void ShowCaptureToggles()
        {
            NoSaveToggle.IsChecked = ShotHost.Shot.ShotNoSave;
            NoPointerToggle.IsChecked = ShotHost.Shot.ShotNoPointer;
        }

        /// <summary>이 창이 지금 호스트의 창인지.</summary>
        private bool IsCurrent => ShotHost.Window == this;

        /// <summary>찍은 것을 갤러리에 보인다 — 편집이면 편집창에서 연다.</summary>
        /// <param name="pasted">보드에 붙였으면 그 보드와 붙은 요소, 붙이지 못했으면 그 까닭.</param>
        internal void ShowTaken(ShotTaken taken, bool edit, (ShotSession Board, string Id, string Error) pasted = default)
        {
            // The note gets a failure text when `pasted.Error` is set, a pasted mark when only
            // `Id` is set, and nothing for the default value.
            string taskNote = taken.Note + (pasted.Error == null ? pasted.Id != null ? " · 보드에 붙임" : "" : $" · 보드에 붙이지 못했습니다({pasted.Error})");
            if (WindowLocked && StackOnLocked(taken, edit)) { Tell(taskNote); return; }
            // Before the window loads, a one-shot `Loaded` handler removes itself and replays the
            // same call with the same arguments.
            if (!IsLoaded) { RoutedEventHandler? once = null; once = (_, _) => { Loaded -= once; ShowTaken(taken, edit, pasted); }; Loaded += once; return; }
            if (edit && pasted.Board != null && pasted.Id != null)
            { // 보드에 붙은 편집본은 gallery·편집창이 아니라 그 보드 창에서 바로 손본다.
                var board = pasted.Board;
                Reload();
                ShowBoard(board);
                board.Select(new[] { pasted.Id });
                if (board.Scene.Find(pasted.Id) is { } stamp)
                {
                    var center = ShotGeometry.Bounds(stamp).Center;
                    // Runs at `Loaded` priority so layout is done first. It checks `ShowingBoard`
                    // again because the view may have changed in the meantime.
                    Dispatcher.BeginInvoke(() => { if (ShowingBoard) { FitScene(); CenterOnContent(center); } }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                StatusText.Text = taskNote;
                return;
            }
            if (edit) CloseEditor();
            // A capture taken without editing while the window is hidden is queued in
            // `_takenWhileHidden` instead of refreshing the gallery.
            if (!edit && !IsVisible) { _takenWhileHidden.Add(taken.Path); StatusText.Text = taskNote; return; }
            AddTaken(taken.Path);
            StatusText.Text = taskNote;
            if (edit) OpenTaken(taken, taskNote);
        }

        /// <summary>저장을 잇지 못했을 때 — 파일이 없으니 메모리의 편집본으로 연다.</summary>
        internal void ShowUnsaved(ShotTaken taken, bool edit)
        {
            if (WindowLocked && StackOnLocked(taken, edit)) return;
            if (!IsLoaded) { RoutedEventHandler once = null!; once = (_, _) => { Loaded -= once; ShowUnsaved(taken, edit); }; Loaded += once; return; }
            if (!edit) { StatusText.Text = taken.Note; return; }
            OpenUnsaved(taken);
        }

        /// <summary>저장되지 않은 캡처를 메모리의 편집본으로 연다.</summary>
        private void OpenUnsaved(ShotTaken taken)
        {
            // Without PNG bytes there is nothing to open, so only the note is shown.
            var png = taken.Png;
            if (png == null) { StatusText.Text = taken.Note; return; }
            var image = taken.Image ?? ShotPainter.DecodePng(png);
            if (image != null && !image.IsFrozen && image.CanFreeze) image.Freeze();
            var session = new ShotSession(ShotScene.Empty(image.PixelWidth, image.PixelHeight), png, taken.Path);
            ShotWorkspace.Keep(session);
            // The follow-up message is written only if this session is still the one shown.
            ShowDoc(session, new DocLoad(image, null, png, null, []), () => { if (_session == session) StatusText.Text = taken.Note + " · Ctrl+S 하면 캡처 폴더에 저장"; });
        }

        /// <summary>찍은 것이 갤러리에 보이도록 따라가며 연다 — 다 되면 알림을 상태 줄에 다시 적는다.</summary>
        private void OpenTaken(ShotTaken taken, string note)
        {
            // The folder path is relative to the library. It is empty when the capture's folder is
            // unknown.
            var folder = _state?.RelativeOf(System.IO.Path.GetDirectoryName(taken.Path) ?? "") ?? "";
            ShowFolder(folder);
            FollowFolder(folder, taken.Path);
            SelectInGallery(taken.Path);
            // The callback does nothing if another file is showing by then. The tree reveal is
            // repeated at idle priority, after layout settles.
            OpenEditorThen(taken.Path, taken.Image, () =>
            {
                if (!IsShowing(taken.Path)) return;
                _shownFolder = folder;
                RevealInTree(taken.Path);
                StatusText.Text = note;
                Dispatcher.BeginInvoke(() => { if (IsShowing(taken.Path)) RevealInTree(taken.Path); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }, png: taken.Png);
        }

        private void AddTaken(params string[] paths)
        {
            if (paths.Length == 0) return;
            // While a scan is pending, paths are queued in `_takenDuringScan` instead of
            // refreshing.
            if (_scanPending) { _takenDuringScan.AddRange(paths); return; }
            // A light refresh is enough only if the scan root is the save folder and every path's
            // folder is already in the scan. Otherwise the view reloads fully and selects the last
            // path.
            bool inView = _scan != null && SamePath(_scan.Root, SaveFolder)
                && paths.All(p => { var folder = _state?.RelativeOf(System.IO.Path.GetDirectoryName(p) ?? ""); return folder != null && _scan.Find(folder) != null; });
            if (!inView) { Reload(paths[^1]); return; }
            Refresh(paths, paths[^1]);
            NoteAdded(paths);
        }

        internal void OpenFromTool(string path)
        {
            // Waits for `Loaded` like `ShowTaken`. Recovery is asked before the current editor
            // closes.
            if (!IsLoaded) { RoutedEventHandler? once = null; once = (_, _) => { Loaded -= once; OpenFromTool(path); }; Loaded += once; return; }
            AskRecovery();
            CloseEditor();
            OpenEditor(path);
        }

        internal void Tell(string text) => StatusText.Text = text;

        private void OnChooseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "이미지 저장 폴더",
                InitialDirectory = Directory.Exists(SaveFolder) ? SaveFolder : null,
            };
            if (dialog.ShowDialog(this) != true) return;
            var from = SaveFolder;
            // Picking the current folder does nothing. Boards are flushed and the editor and
            // library closed before any files move.
            if (SamePath(from, dialog.FolderName)) return;
            ShotBoards.FlushAll();
            CloseEditor();
            CloseLibrary();
            var move = StorageMove.AskAndMove(this, from, dialog.FolderName, "이미지");
            try { ShotHost.Common.SetShotDirectory(dialog.FolderName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // move.Moved 로 보여 주지 않는다 — 자리는 안 바꾼 것이니 이름표가 여전히 참이다.
                Reload();
                StatusText.Text = "이 폴더에는 저장할 수 없습니다 · " + FileErrors.Describe(ex);
                return;
            }
            // Only after a real move are sessions, the board setting and the capture folder
            // rebased from the old root to the new one.
            if (move.Moved)
            {
                ShotWorkspace.Moved(from, dialog.FolderName);
                RefreshTabNames();
                var boardPath = ShotHost.Shot.ShotBoard;
                if (boardPath != null && LibraryFiles.Inside(from, boardPath))
                {
                    try { ShotHost.Shot.SetShotBoard(Path.Combine(dialog.FolderName, Path.GetRelativePath(from, boardPath))); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                FollowCaptureFolder(from, dialog.FolderName);
            }
            // The board and shown folder are cleared because they belong to the previous root, and
            // the view starts over.
            _board = null; _shownFolder = null;
            Reload();
            OpenStartView();
            if (move.Note != null) StatusText.Text = move.Note;
        }

        private void OnFolderBoxDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled, then treated like the open-folder button.
            e.Handled = true;
            OnOpenFolderClick(sender, e);
        }

        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the reveal has something to open. `Reveal` returns an
            // error text, or null on success.
            try { Directory.CreateDirectory(SaveFolder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = FileErrors.Describe(ex); return; }
            var error = ShellReveal.Reveal(new[] { SaveFolder });
            if (error != null) StatusText.Text = error;
        }
    }
}
