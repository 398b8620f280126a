/*
 * Loads, shows and saves boards and edited captures in the shot window, and keeps the folder tree,
 * tabs, title and status text in step with whichever session is open. At startup a setting chooses
 * between the remembered board and today's capture folder. A board that is already open is reused;
 * otherwise the read is handed to LoadThen together with the _openGeneration number. Capture saves
 * are chained onto _captureSave, and each one queues a finishing step in _captureFinishes that
 * RunCaptureFinishes later drains. File moves and created files go onto a bounded undo stack.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using AX.Shot;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace EVRARO
{
    /// <summary>찍은 그림과 보드를 보고 고치는 창입니다.</summary>
    public partial class ShotWindow : Window
    {
        /// <summary>켤 때 지난번처럼 보드나 오늘 폴더를 먼저 보입니다.</summary>
        private void OpenStartView()
        {
            // The stored setting is true only when the board was showing in a visible editor at
            // the last RememberStartView, and in that case the board opens instead of a folder.
            if (ShotHost.Shot.ShotStartBoard)
            {
                OpenStartBoardOffUi();
                return;
            }
            // 켠 날이 지났으면 새 날이라, 어제 폴더로 열지 않습니다.
            var day = Path.Combine(ShotHost.Common.ShotCaptureDirectory, ShotTaker.DayFolder(DateTime.Now));
            // 오늘 폴더가 목록에 없으면 맨 위에서 시작합니다.
            var folder = _state?.RelativeOf(day) is { } rel && _scan?.Find(rel) != null ? rel : "";
            // Passing a null path to FollowFolder selects the folder row itself rather than a file
            // row.
            ShowFolder(folder);
            FollowFolder(folder, null);
        }

        /// <summary>켤 때 무엇을 먼저 보였는지 남깁니다.</summary>
        private void RememberStartView()
        {
            // This records "board" only when the board is shown and the editor is visible. IO and
            // permission errors are ignored, so the stored setting keeps its earlier value.
            try { ShotHost.Shot.SetShotStartBoard(ShowingBoard && Editor.Visibility == Visibility.Visible); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>지난번 보드(없으면 새 보드)를 창에 올립니다.</summary>
        private void OpenStartBoard()
        {
            var problems = new List<string>();
            // A board already held in _board wins; otherwise CurrentOrNew uses the remembered path
            // and adds any problems it meets to the list.
            var board = _board ?? ShotBoards.CurrentOrNew(SaveFolder, ShotHost.Shot.ShotBoard, problems);
            ShowBoard(board);
            if (problems.Count > 0) StatusText.Text = string.Join(" · ", problems);
        }

        /// <summary>
        /// The path splits two ways: when a board is already in memory, it goes through the direct
        /// OpenStartBoard path; otherwise the read is run through LoadThen and the board is built
        /// from its result.
        /// </summary>
        private void OpenStartBoardOffUi()
        {
            // && binds tighter than ||, so this is true when _board is set, or when a remembered
            // path exists and that file is already open.
            if (_board is not null || ShotHost.Shot.ShotBoard is { } remembered && ShotBoards.Opened(remembered) is not null)
            {
                OpenStartBoard();
                return;
            }
            // The folder and remembered path are copied into locals, so the read lambda uses the
            // values from the moment the load began.
            var folder = SaveFolder;
            var last = ShotHost.Shot.ShotBoard;
            var problems = new List<string>();
            // Each start load takes a new generation number, and that number is handed to LoadThen
            // with the read.
            var generation = ++_openGeneration;
            LoadThen(generation, null,
                () => ShotBoards.ReadCurrent(folder, last, problems),
                read =>
                {
                    // A null read means there is no current board to restore, so a new board is
                    // created in the folder; otherwise the read board is adopted.
                    try { ShowBoard(read is null ? ShotBoards.Create(folder) : ShotBoards.Adopt(read, problems)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        StatusText.Text = "보드를 열지 못했습니다 · " + FileErrors.Describe(ex);
                        // Returning here keeps the problems list from overwriting the failure
                        // message.
                        return;
                    }
                    if (problems.Count > 0) StatusText.Text = string.Join(" · ", problems);
                });
        }

        /// <summary>보드 파일을 창에 올립니다 — 이미 편집 중인 보드면 다시 읽지 않고 그 작도로 옮길 뿐입니다.</summary>
        private void OpenBoardFile(string path, System.Action? after = null)
        {
            // An already-open board is shown as it is, without reading the file again, and the
            // after callback runs at once.
            if (ShotBoards.Opened(path) is { } kept)
            {
                ShowBoard(kept);
                after?.Invoke();
                return;
            }
            // Unlike the start path, this passes the current _openGeneration without incrementing
            // it.
            LoadThen(_openGeneration, path,
                () => ShotBoards.Load(path),
                loaded =>
                {
                    // Load yields a pair of board and exception. When no exception came back,
                    // InvalidDataException is used for the message. The after callback runs on
                    // both success and failure.
                    if (loaded.Item1 is { } read) ShowBoard(ShotBoards.Adopt(read, new List<string>()));
                    else StatusText.Text = "보드를 열지 못했습니다 · " + FileErrors.Describe(loaded.Item2 ?? new InvalidDataException());
                    after?.Invoke();
                });
        }

        private void ShowBoard(ShotSession board)
        {
            // Pending text is committed first, so the outgoing board holds it before the dirty
            // check below.
            _editor?.CommitText();
            // The previous board is saved only when a different board replaces it. Showing the
            // same board again writes nothing.
            if (_board is { Dirty: true } previous && !ReferenceEquals(previous, board)) ShotBoards.SaveAsync(previous);
            _board = board;
            // When this board is already the attached session, its PNG is not decoded again.
            if (!ReferenceEquals(_session, board)) AttachSession(board, ShotPainter.DecodePng(board.BasePng));
            try { ShotHost.Shot.SetShotBoard(board.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            FollowBoardFolder(board);
            StatusText.Text = "보드 · " + BoardName(board) + " · Ctrl+V 그림 붙이기 · 파일 끌어다 놓기 · P 브러시 · T 글자 · R 네모 · 두 번 눌러 이미지 자르기 · 자동 저장";
        }

        /// <summary>
        /// A board with no path shows the fallback name.
        /// </summary>
        private static string BoardName(ShotSession board) => Path.GetFileNameWithoutExtension(board.Path ?? "보드");

        /// <summary>보드 파일이 보관함 안에 있으면 목록을 그 폴더와 파일 줄로 맞춥니다.</summary>
        private void FollowBoardFolder(ShotSession board)
        {
            // This stops when the board has no path or when RelativeOf gives null for its
            // directory, meaning it lies outside the library.
            if (board.Path is not { } path || _state?.RelativeOf(Path.GetDirectoryName(path) ?? "") is not { } folder) return;
            FollowFolder(folder, path);
        }

        /// <summary>목록에서 folder 를 펼쳐 보이고, path 가 있으면 그 파일 줄을, 없으면 폴더 줄을 고릅니다.</summary>
        private void FollowFolder(string folder, string? path)
        {
            if (_state is null) return;
            var opened = false;
            // This walks from folder up through ParentOf until it gets an empty string, expanding
            // each collapsed level. The empty root itself is never expanded.
            for (var p = folder; p.Length > 0; p = LibraryState.ParentOf(p))
                if (!_state.IsOpen(p))
                {
                    _state.SetOpen(p, true);
                    opened = true;
                }
            // Library state is written only when at least one level was expanded.
            if (opened) _state.Save();
            // The _choosingPlace flag is raised only while the Places selection is cleared from
            // code.
            _choosingPlace = true;
            Places.SelectedItem = null;
            _choosingPlace = false;
            // The tree is rebuilt unless nothing was expanded and the same folder is already
            // shown; the folder names are compared without regard to case.
            var reopened = !opened && string.Equals(_shownFolder, folder, StringComparison.OrdinalIgnoreCase);
            _shownFolder = folder;
            if (!reopened) BuildTree();
            // The file row is preferred and the folder row is the fallback. If neither exists, the
            // selection is left as it was.
            var row = (path is null ? null : FileRowOf(path)) ?? RowOf(folder);
            if (row is not null)
            {
                // The _syncingTree flag brackets the selection change made from code.
                _syncingTree = true;
                FolderTree.SelectedItems.Clear();
                FolderTree.SelectedItem = row;
                _syncingTree = false;
                FolderTree.ScrollIntoView(row);
            }
        }

        /// <summary>
        /// Both paths are made absolute before a case-insensitive compare, so relative and absolute
        /// forms of the same file match.
        /// </summary>
        private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>보드 파일이 사라지면 편집 중이던 보드를 다른 것으로 바꾸고, 보고 있는 자리도 맞춥니다.</summary>
        private void ForgetBoard(string path)
        {
            // The tab and the open-board entry are dropped for any vanished path; the rest runs
            // only when it is the current board.
            DropTab(path);
            ShotBoards.Forget(path);
            var current = _board?.Path;
            if (current is null || !SamePath(current, path)) return;
            var showing = ShowingBoard;
            // The dirty flag is cleared before the board is dropped, because the file it would
            // save to no longer exists.
            _board!.MarkSaved();
            if (showing) CloseEditor();
            _board = null;
            _boardFiles.RemoveAll(f => SamePath(f.FullName, path));
            // When the board is not on screen, the replacement is only stored in _board and is not
            // attached to the editor.
            var next = ShotBoards.CurrentOrNew(SaveFolder);
            if (showing) ShowBoard(next);
            else _board = next;
        }

        /// <summary>보드 파일이 밖에서 바뀌어 사본으로 저장했을 때 알립니다(원본은 안 건드렸습니다).</summary>
        private void OnBoardDiverted(ShotSession board, string copy)
        {
            StatusText.Text = "보드 파일이 밖에서 바뀌어 " + Path.GetFileName(copy) + " 로 따로 저장했습니다 · 원본은 그대로";
            RefreshTabNames();
            // Only the diverted copy's path is refreshed in the list, because the original file
            // was not written.
            Refresh([copy]);
        }

        private void OnBoardSaved(ShotSession board, string? problem)
        {
            // On failure only the status changes. On success the title updates only if the saved
            // board is the session in the editor.
            if (problem is not null)
            {
                StatusText.Text = "보드를 저장하지 못했습니다 · " + problem;
                return;
            }
            if (ReferenceEquals(board, _session)) UpdateTitle();
        }

        /// <summary>캡처한 그림을 보드에 붙입니다. 보드가 없으면 모두 null 입니다.</summary>
        internal static (ShotSession? board, string? path, string? problem) PasteToBoard(ShotTaken taken)
        {
            // This is static and reaches the board through ShotHost.Window. With no window or no
            // board it returns three nulls, and a listed exception returns a null board and path
            // with a description of the problem.
            try
            {
                if (ShotHost.Window?._board is not { } board) return (null, null, null);
                return (board, ShotBoards.AddImage(board, taken.Image, out var problem, taken.Png), problem);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException or OutOfMemoryException or ExternalException)
            {
                return (null, null, FileErrors.Describe(ex));
            }
        }

        private void OnSessionChanged(ShotChange change) => UpdateTitle();

        internal static void CommitTyping() => ShotHost.Window?._editor?.CommitText();

        /// <summary>업데이트가 창을 닫기 전에 — 쓰던 글자를 확정하고 보드와 작도를 자동 저장에 넘깁니다.</summary>
        internal static void FlushForUpdate()
        {
            // Typed text is committed before the flush so it is part of what gets saved. A board
            // flush error is only logged, so the recovery flush still runs.
            CommitTyping();
            try { ShotBoards.FlushAll(); }
            catch (Exception ex) { CrashGuard.Log("shot-board-flush", ex); }
            ShotWorkspace.Recovery.FlushAll();
        }

        /// <summary>끄기 전에 보드를 저장하고, 저장하지 않은 작도가 있으면 끌지 묻습니다.</summary>
        internal static bool ConfirmQuit(Window owner)
        {
            // The order matters: commit text, wait for capture saves and their finishing steps,
            // flush boards, and only then count unsaved captures, because the earlier steps can
            // change that count.
            ShotHost.Window?._editor?.CommitText();
            ShotHost.Window?.WaitCaptureSave();
            try { ShotBoards.FlushAll(); }
            catch (Exception ex) { CrashGuard.Log("shot-board-flush", ex); }
            var unsaved = ShotWorkspace.Unsaved.Count;
            if (unsaved == 0) return true;
            // A false return means the user cancelled. Unsaved captures are discarded only after
            // confirmation, just before the method returns true.
            if (!AxMessage.Confirm(owner, $"저장하지 않은 작도 {unsaved}장이 사라집니다", "끄면 그린 도형을 되살릴 수 없습니다.",
                    "저장하지 않고 끄기", "취소", AxMessageIcon.Warning)) return false;
            ShotWorkspace.DiscardUnsaved();
            return true;
        }

        private void UpdateTitle()
        {
            // The dot shows only when a session exists and is dirty.
            EditorDirtyDot.Visibility = _session?.Dirty == true ? Visibility.Visible : Visibility.Collapsed;
            SyncTabName(); // 탭 이름도 따라갑니다.
            var p = _session?.Path;
            // The tooltip has three forms: no path, a board (auto-save wording), or a capture
            // (unsaved-capture wording).
            if (p is null)
            {
                SaveButton.ToolTip = "저장 · Ctrl+S\n목록으로는 아무것도 고르지 않았을 때 Esc";
                return;
            }
            if (ShowingBoard)
            {
                SaveButton.ToolTip = "저장 · Ctrl+S\n" + (_session!.Dirty ? "● " : "")
                    + Path.GetFileNameWithoutExtension(p) + (_session.Dirty ? "\n고친 뒤 2초면 저절로 저장됩니다 · Ctrl+S 는 바로" : "\n저장됨")
                    + "\n" + p + "\n목록으로는 아무것도 고르지 않았을 때 Esc";
                return;
            }
            SaveButton.ToolTip = "저장 · Ctrl+S\n" + (_session!.Dirty ? "● " : "")
                + Path.GetFileName(p) + (_session.Dirty ? "\n저장하지 않은 작도가 있습니다" : "")
                + "\n" + p + "\n목록으로는 아무것도 고르지 않았을 때 Esc";
        }

        private void ShowGallery()
        {
            // The path is read before CloseEditor, so ShowPlace can still point at the file that
            // was open.
            var file = _session?.Path;
            CloseEditor();
            _choosingPlace = true;
            // The first root is chosen only when no place is selected, no folder is shown, and the
            // roots are ShotPlace items.
            if (Places.SelectedItem is null && _shownFolder is null && Places.ItemsSource is IEnumerable<ShotPlace> roots)
                Places.SelectedItem = roots.FirstOrDefault();
            _choosingPlace = false;
            ShowPlace(file);
        }

        /// <summary>고른 자리를 새 파일로 잘라 내고 엽니다.</summary>
        private void ApplyCrop()
        {
            // Cropping applies only to a capture with a path, never to a board.
            if (_editor is null || ShowingBoard || _session?.Path is not { } path) return;
            var picture = _editor.RenderCrop();
            if (picture is null || _editor.CropSource is not { } source)
            {
                StatusText.Text = "자를 자리가 없습니다 · C 로 끌거나 M · Shift+L 로 고른 뒤";
                return;
            }
            // This is the scene point at the view centre, taken relative to the crop's top-left.
            // For example, a centre of (500,400) with a crop at (300,200) gives (200,200) in the
            // new image, so the view can come back to the same spot.
            var centerScene = Board.ToScene(new Point(Board.ActualWidth / 2, Board.ActualHeight / 2)) - source.TopLeft;
            var zoom = Board.Zoom;
            var tab = _activeTab;
            string target;
            byte[] png;
            try
            {
                target = ShotFile.CropPath(path);
                png = ShotPainter.EncodePng(picture);
                // replace: false writes the cropped file without replacing an existing one.
                ShotFile.WriteAtomic(target, png, replace: false);
            }
            catch (Exception ex) when (SaveFailure(ex))
            {
                CrashGuard.Log("shot-crop", ex);
                StatusText.Text = "자르지 못했습니다 · " + FileErrors.Describe(ex);
                return;
            }
            // The crop source is cleared only after the file was written, so a failed crop keeps
            // the selection.
            _editor.ClearCropSource();
            if (tab is not null)
            {
                // 탭은 잘라 낸 파일로 바뀝니다.
                var cut = new ShotSession(ShotScene.Empty(picture.PixelWidth, picture.PixelHeight), png, target) { DiskStamp = ShotFile.Stamp(target) };
                ShotWorkspace.Keep(cut);
                Remember(cut, picture);
                tab.Session = cut;
                tab.Image = picture;
            }
            Refresh([target], target);
            OpenEditorThen(target, picture, () =>
            {
                // If another file was opened before this callback ran, the view is not moved.
                if (_session?.Path != target) return;
                if (tab is not null) tab.Picture = null;
                Board.ShowView(centerScene, zoom);
                StatusText.Text = $"자르기 적용 · {Path.GetFileName(target)} · {picture.PixelWidth} × {picture.PixelHeight} · 원본 {Path.GetFileName(path)} 은 그대로";
            }, png);
        }

        private void OnCopyImageClick(object sender, RoutedEventArgs e) => _editor?.CopyImage();
        private void OnZoomInClick(object sender, RoutedEventArgs e) => _editor?.ZoomBy(1.25);
        private void OnZoomOutClick(object sender, RoutedEventArgs e) => _editor?.ZoomBy(1 / 1.25);
        /// <summary>
        /// The view is reset to 100% around its centre point.
        /// </summary>
        private void OnZoomResetClick(object sender, RoutedEventArgs e) => Board.ZoomAt(new Point(Board.ActualWidth / 2, Board.ActualHeight / 2), 1);
        private void OnZoomFitClick(object sender, RoutedEventArgs e) => Board.FitToView(32);

        private bool EditorKeyDown(KeyEventArgs e)
        {
            if (_editor is null) return false;
            if (ColorPopup.IsOpen)
            {
                // While the colour popup is open, only Esc with the dropper on is handled, by
                // closing the popup; every other key is left unhandled.
                if (e.Key != Key.Escape || !_dropperOn) return false;
                ColorPopup.IsOpen = false;
                return true;
            }
            // 설정 입력란·글자 입력칸이 포커스를 갖고 있으면 편집기 단축키(P·E·T·I·L·D…)를 먹지 않아 입력이 편집으로 새지 않습니다.
            if (!_editor.IsTyping && Keyboard.FocusedElement is TextBoxBase) return false;
            // A true return tells the caller the key was handled.
            return _editor.HandleKeyDown(e);
        }

        private void OnSaveEditedClick(object sender, RoutedEventArgs e) => SaveEdited();
        private void OnExportClick(object sender, RoutedEventArgs e) => ExportCurrent();

        /// <summary>작도를 PNG·JPG 로 저장합니다. 작도 중인 파일 자신으로는 내보내지 않습니다.</summary>
        private void ExportCurrent()
        {
            _editor?.CommitText();
            // Nothing is exported without a session path. A board needs no base image, but a
            // capture does.
            if (_session is not { Path: { } origin } session) return;
            var isBoard = session.Scene.IsBoard;
            if (!isBoard && Board.BaseImage is null) return; // 보여 줄 그림이 없는 작도는 빈 그림이 됩니다.
            var shown = Path.GetFileNameWithoutExtension(origin);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = isBoard ? "보드 내보내기" : "작도 내보내기",
                Filter = "PNG 그림|*.png|JPG 그림|*.jpg",
                FileName = (shown.StartsWith("보드 ", StringComparison.Ordinal) ? shown["보드 ".Length..] : shown) + " 내보냄",
                DefaultExt = ".png",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Path.GetDirectoryName(origin) is { } dir && Directory.Exists(dir) ? dir : SaveFolder,
            };
            if (dialog.ShowDialog(this) != true) return;
            var target = dialog.FileName;
            // Exporting over the open file is refused; the full paths are compared without regard
            // to case.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(origin), StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = "작도 중인 파일에는 내보낼 수 없습니다 · 다른 이름을 고르거나 저장(Ctrl+S)을 쓰세요";
                return;
            }
            // A name that would be read back as an old board file is refused.
            if (ShotBoards.IsLegacyBoard(target))
            {
                StatusText.Text = "\"보드 \" 로 시작하는 PNG 이름은 옛 보드 파일로 읽힙니다 · 다른 이름이나 JPG 로 내보내세요";
                return;
            }
            try
            {
                // A board is exported without a base image; a capture uses the editor's current
                // base image.
                var (w, h) = ShotBoards.Export(session.Scene, isBoard ? null : Board.BaseImage, target);
                StatusText.Text = $"내보냈습니다 · {Path.GetFileName(target)} · {w} × {h}";
                // The list is refreshed only when the exported file lies inside the save folder.
                if (LibraryFiles.Inside(SaveFolder, target)) Refresh([target]); // 보관 폴더 안이면 목록을 새로 고칩니다.
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or OutOfMemoryException or ExternalException)
            {
                CrashGuard.Log("shot-export", ex);
                StatusText.Text = "내보내지 못했습니다 · " + FileErrors.Describe(ex);
            }
        }

        /// <summary>도형을 그림에 구워 넣어 저장합니다. 실패하면 아무 것도 건드리지 않은 것.</summary>
        private bool SaveEdited()
        {
            _editor?.CommitText();
            // A board is saved in one call on this thread, and the list refresh and status update
            // follow only on success.
            if (ShowingBoard)
            {
                // 보드에는 구울 그림이 없습니다 — 작도만 씁니다.
                var board = _session!;
                if (!ShotBoards.Save(board, out var problem))
                {
                    StatusText.Text = "보드를 저장하지 못했습니다 · " + problem;
                    return false;
                }
                UpdateTitle();
                Refresh([board.Path]);
                StatusText.Text = "보드 저장 · " + Path.GetFileName(board.Path) + " · 그림 파일은 내보내기(Ctrl+Shift+E)";
                return true;
            }
            if (_session is not { Path: { } opened } session || Board.BaseImage is not { } baseImage) return false;
            var path = ShotFile.SavePath(opened);
            var scene = session.Scene;
            // A base override's bytes take the place of the session's own base PNG when they
            // exist.
            var basePng = scene.BaseOverride?.Bytes ?? session.BasePng;
            BitmapSource rendered;
            try
            {
                rendered = ShotPainter.Render(scene, baseImage);
                // The rendered bitmap is frozen so the background continuation can read it; WPF
                // lets frozen objects cross threads.
                if (rendered.CanFreeze) rendered.Freeze();
            }
            catch (Exception ex) when (SaveFailure(ex))
            {
                CrashGuard.Log("shot-save", ex);
                StatusText.Text = "저장하지 못했습니다 · " + FileErrors.Describe(ex);
                return false;
            }
            StatusText.Text = "저장 중… " + Path.GetFileName(path);
            var target = path;
            // When SavePath returns the open file, WriteTarget picks the actual target at write
            // time, and it may be a different file.
            var sameFile = string.Equals(path, opened, StringComparison.OrdinalIgnoreCase);
            // Each save is chained after the previous one, so writes happen in call order.
            _captureSave = _captureSave
                .ContinueWith(_ =>
                {
                    if (sameFile) target = session.WriteTarget(path);
                    ShotFile.WriteAtomic(target, stream => ShotFile.EmbedTo(stream, ShotPainter.EncodePng(rendered), scene, basePng), replace: true);
                    session.DiskStamp = ShotFile.Stamp(target);
                }, TaskScheduler.Default)
                .ContinueWith(done =>
                {
                    // done is the write task, so any write exception is taken from it here and not
                    // thrown.
                    var failure = done.Exception?.GetBaseException();
                    // The queue is locked because this runs on a pool thread, and the finishing
                    // step is dispatched to the UI thread.
                    lock (_captureFinishes) _captureFinishes.Enqueue(() => FinishCaptureSave(session, opened, target, scene, failure));
                    Dispatcher.BeginInvoke(RunCaptureFinishes);
                }, TaskScheduler.Default);
            // true means the save was started, not that the write finished.
            return true;
        }

        private static bool SaveFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException or OutOfMemoryException or ExternalException;

        /// <summary>쌓인 저장 마무리를 차례로 돌립니다.</summary>
        private void RunCaptureFinishes()
        {
            // Each step is dequeued under the lock but run outside it. The loop returns once the
            // queue is empty, so a later BeginInvoke that finds nothing to do is harmless.
            for (; ; )
            {
                Action? work;
                lock (_captureFinishes)
                {
                    if (!_captureFinishes.TryDequeue(out work)) return;
                }
                work();
            }
        }

        /// <summary>진행 중인 저장이 끝나기를 기다리고 마무리까지 돌립니다.</summary>
        internal void WaitCaptureSave()
        {
            // An exception from the chain is swallowed; write failures reach the user through the
            // queued finishing step.
            try { _captureSave.Wait(); }
            catch (AggregateException) { }
            RunCaptureFinishes();
        }

        private void FinishCaptureSave(ShotSession session, string opened, string path, ShotScene scene, Exception? failure)
        {
            if (failure is not null)
            {
                CrashGuard.Log("shot-save", failure);
                StatusText.Text = "저장하지 못했습니다 · " + failure.Message;
                return;
            }
            // When the write went to another file while the session still points at the opened
            // one, the session moves to the new path in the workspace, and recovery is rescheduled
            // if it is dirty.
            if (!string.Equals(path, opened, StringComparison.OrdinalIgnoreCase) && string.Equals(session.Path, opened, StringComparison.OrdinalIgnoreCase))
            {
                // 다른 파일에 썼으면 작도가 그 파일을 따라갑니다.
                ShotWorkspace.Forget(opened);
                session.Path = path;
                ShotWorkspace.Keep(session);
                if (session.Dirty) ShotWorkspace.Recovery.Schedule(session);
            }
            // The session is marked saved only if its scene has not changed since the snapshot;
            // edits made during the save keep it dirty.
            var caughtUp = ReferenceEquals(session.Scene, scene);
            if (caughtUp) session.MarkSaved();
            UpdateTitle();
            if (!ReferenceEquals(session, _session)) RefreshTabNames();
            // Both paths are refreshed when they differ, and the written file is the one selected.
            Refresh(path == opened ? [path] : [path, opened], path);
            // A path that differs from SavePath(opened) means WriteTarget sent the write to a
            // copy.
            var divertedCopy = !string.Equals(path, ShotFile.SavePath(opened), StringComparison.OrdinalIgnoreCase);
            StatusText.Text = (divertedCopy ? "파일이 밖에서 바뀌어 사본으로 저장 · 원본은 그대로 · " : "저장 · ") + Path.GetFileName(path)
                + (caughtUp ? " · 도형은 계속 고칠 수 있습니다(껐다 켜도)" : " · 저장하는 사이 고친 것은 다시 Ctrl+S");
        }

        /// <summary>편집 줄이 넘치면 덜 쓰는 단추부터 숨깁니다.</summary>
        private void FitEditorBar()
        {
            // All optional buttons are made visible first, so each fit starts from the full bar.
            foreach (var item in new FrameworkElement[] { KindFilterDivider, KindFilterButton, LastRegionButton, NoPointerToggle, NoSaveToggle })
                item.Visibility = Visibility.Visible;
            if (Editor.Visibility != Visibility.Visible) return;
            var room = CaptureBar.ActualWidth - CaptureBar.Padding.Left - CaptureBar.Padding.Right;
            if (room <= 0) return;
            // Hiding goes in order while the bar still overflows: kind filter (only when its Tag
            // is null), last region, then the pointer and no-save toggles unless they are checked.
            if (KindFilterButton.Tag is null && Overflows())
                KindFilterDivider.Visibility = KindFilterButton.Visibility = Visibility.Collapsed;
            if (Overflows()) LastRegionButton.Visibility = Visibility.Collapsed;
            if (NoPointerToggle.IsChecked != true && Overflows()) NoPointerToggle.Visibility = Visibility.Collapsed;
            if (NoSaveToggle.IsChecked != true && Overflows()) NoSaveToggle.Visibility = Visibility.Collapsed;

            // Each element is measured with unlimited space, and its side margins are added to the
            // desired width.
            double Width(FrameworkElement element)
            {
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return element.DesiredSize.Width + element.Margin.Left + element.Margin.Right;
            }

            bool Overflows() => Width(CaptureButtons) + Width(EditorRightBar) > room;
        }

        /// <summary>파일 옮기기를 되돌리기 목록에 기록합니다.</summary>
        private void RecordMoves(string label, IEnumerable<(string, string)> moves, IReadOnlyList<string>? replaced = null)
        {
            var list = moves.ToList();
            // Nothing is recorded when there are no moves and nothing was replaced.
            if (list.Count > 0 || replaced is { Count: > 0 })
                PushUndo(new FileOp(label, list, Array.Empty<string>(), replaced));
        }

        /// <summary>새로 만든 파일을 되돌리기 목록에 기록합니다.</summary>
        private void RecordCreated(string label, IEnumerable<string> created, IReadOnlyList<string>? replaced = null)
        {
            var list = created.ToList();
            if (list.Count > 0 || replaced is { Count: > 0 })
                PushUndo(new FileOp(label, Array.Empty<(string, string)>(), list, replaced));
        }

        private void PushUndo(FileOp op)
        {
            _fileUndo.Push(op);
            // A stack enumerates from the top, so Take keeps the newest entries and Reverse
            // restores push order. With a limit of 3 and A to D pushed, this keeps B, C, D and
            // drops A.
            if (_fileUndo.Count > FileUndoLimit)
            {
                var kept = _fileUndo.Take(FileUndoLimit).Reverse().ToList();
                _fileUndo.Clear();
                foreach (var item in kept) _fileUndo.Push(item);
            }
        }

        /// <summary>되돌립니다. 적용하는 동안은 다시 누르지 않습니다.</summary>
        private async void UndoFileOp()
        {
            // The flag blocks a second undo while one is running, and finally clears it even if
            // the undo throws.
            if (_undoingFiles)
            {
                StatusText.Text = "되돌리는 중입니다 · 끝난 뒤 다시 눌러 주세요";
                return;
            }
            _undoingFiles = true;
            try { await UndoLastFileOp(); }
            finally { _undoingFiles = false; }
        }
    }
}
