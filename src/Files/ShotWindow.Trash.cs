/*
 * Drives the drawing window's folder tree: new canvases, folding, inline renaming of files,
 * folders and the storage root, following a root that moved, and sending rows to the recycle bin.
 * Renaming starts in StartRename, which hooks a window-wide mouse handler and fills the edit box
 * once its container exists. Enter, Escape, focus loss and outside clicks all end in FinishRename,
 * which unhooks the handler and acts by row kind. Trashing plans from the selected rows, drops
 * nested entries, confirms, saves dirty boards, recycles, then forgets the removed files and
 * pushes an undo entry. One fold plan, a folder chain plus an open count, serves the fold button,
 * the latest-only toggle and the toggle's visibility.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AX.Shot;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace EVRARO;

/// <summary>작도 창의 폴더 트리. 저장 폴더의 캔버스를 폴더째 보여 주고,
/// 새 캔버스·인라인 이름 바꾸기·저장 폴더 따라가기·휴지통으로 보내기·컨텍스트 메뉴를 맡는다.</summary>
public partial class ShotWindow
{
    /// <summary>지울 파일과 폴더의 경로.</summary>
    sealed record TreeDeletePlan(List<string> Files, List<string> Folders);

    /// <summary>
    /// Creates the folder if needed, then a board inside it. If saving fails, the board is still
    /// shown but not refreshed or revealed, since no file exists yet. Only file-system exceptions
    /// are caught and reported in the status line.
    /// </summary>
    void NewCanvas(FolderNode folder)
    {
        try
        {
            Directory.CreateDirectory(folder.FullPath);
            var next = ShotBoards.Create(folder.FullPath);
            if (!ShotBoards.Save(next, out var error))
            {
                ShowBoard(next);
                StatusText.Text = "새 캔버스를 파일로 쓰지 못했습니다 · 그리면 다시 저장합니다 · " + error;
                return;
            }
            ShowBoard(next);
            Refresh([next.Path]);
            RevealInTree(next.Path);
            // The root gives just the file name; a subfolder "a/b" gives "a/b / " followed by the
            // file name.
            StatusText.Text = "새 캔버스 · " + (folder.IsRoot ? "" : folder.Relative + " / ") + Path.GetFileName(next.Path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StatusText.Text = "캔버스를 만들지 못했습니다 · " + FileErrors.Describe(e);
        }
    }

    /// <summary>
    /// The setting is stored first either way. The tree is rebuilt only when the toggle turns on
    /// and OpenLatestOnly actually changed the open set.
    /// </summary>
    void OnLatestFolderClick(object sender, RoutedEventArgs e)
    {
        var on = SideHeaderTools.Latest.IsChecked == true;
        ShotHost.Common.SetExplorerLatestOnly(on);
        if (!on || !OpenLatestOnly()) return;
        BuildTree();
    }

    /// <summary>펼치기 계획이 고른 폴더만 열어 둔다. 열린 폴더가 바뀌었으면 true.</summary>
    bool OpenLatestOnly()
    {
        // With no state or scan loaded, nothing changes and no rebuild follows.
        if (_state is not { } state || _scan is null) return false;
        var opened = FoldPlan(TreeFiles()).Nodes.Select(node => node.Relative)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // SetEquals uses the left set's case-insensitive comparer; an unchanged set skips both the
        // save and the rebuild.
        if (opened.SetEquals(state.OpenFolders)) return false;
        // Collapsing everything first leaves every folder outside the plan closed.
        state.CollapseAll();
        foreach (var rel in opened) state.SetOpen(rel, true);
        state.Save();
        return true;
    }

    /// <summary>펼치기 버튼 — 펼치기 계획이 정한 깊이까지 폴더를 열고 나머지는 닫는다.</summary>
    void OnCollapseFoldersClick(object sender, RoutedEventArgs e)
    {
        if (_state is not { } state || _scan is null) return;
        // Only the first count nodes of the chain stay open. Count comes from NextFoldDepth, not
        // from the current open prefix.
        var (nodes, count) = FoldPlan(TreeFiles());
        state.CollapseAll();
        foreach (var node in nodes.Take(count)) state.SetOpen(node.Relative, true);
        state.Save();
        BuildTree();
    }

    /// <summary>
    /// Passes whether the fold plan would keep zero folders open.
    /// </summary>
    void ShowCollapseToggle(Dictionary<string, List<FileInfo>> files) =>
        SideHeaderTools.ShowFold(FoldPlan(files).Count == 0);

    /// <summary>펼칠 폴더 사슬과 다음에 열어 둘 폴더 수.</summary>
    (List<FolderNode> Nodes, int Count) FoldPlan(Dictionary<string, List<FileInfo>> files)
    {
        if (_scan is null || _state is null)
            return (new List<FolderNode>(), 0);
        // A folder with no scanned file list is looked up as FolderRows.Empty.
        var nodes = FolderRows.FoldChain(_scan.Tree, _state, node => files.GetValueOrDefault(node.FullPath, FolderRows.Empty), TreeLook);
        // Count is the length of the leading run of chain nodes that are already open.
        var count = ExplorerLook.OpenPrefix(nodes, node => _state.IsOpen(node.Relative));
        var opened = nodes.Take(count).Select(node => node.Relative)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: chain A, A/B, A/B/C with A and A/B open gives count 2. If an unrelated folder X
        // is also open, deeperExtra is true, and NextFoldDepth gets 3, 2 and true.
        var deeperExtra = _state.OpenFolders.Any(rel => !opened.Contains(rel));
        return (nodes, ExplorerLook.NextFoldDepth(nodes.Count, count, deeperExtra));
    }

    #region 인라인 이름 바꾸기 (폴더 트리)

    /// <summary>
    /// A previous edit is only un-flagged, not committed. Removing the handler before adding it
    /// keeps it registered once, even when rename starts again.
    /// </summary>
    void StartRename(FolderRowItem row)
    {
        if (_renaming is { } prev) prev.Editing = false;
        _renaming = row;
        PreviewMouseDown -= OnRenameOutsideClick;
        PreviewMouseDown += OnRenameOutsideClick;
        FolderTree.ScrollIntoView(row);
        row.Editing = true;
        // 줄이 가상화돼 있으면 아직 만들어지기 전일 수 있어 큐에 건다
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // If the container or its TextBox still can't be found, _renameBox stays null, so
            // OnRenameOutsideClick does nothing.
            if (FolderTree.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem item
                || VisualFind.Child<TextBox>(item) is not { } box) return;
            _renameBox = box;
            // The box gets the current name, fully selected, so typing replaces all of it.
            box.Text = row.Name;
            box.Focus();
            box.SelectAll();
        }), DispatcherPriority.Loaded);
    }

    void OnTreeRenameKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled keeps it from reaching the list; Enter commits, Escape cancels.
        if (e.Key is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            FinishRename(sender as TextBox, e.Key == Key.Enter);
        }
    }

    /// <summary>
    /// Losing focus commits, the same as Enter.
    /// </summary>
    void OnTreeRenameLostFocus(object sender, KeyboardFocusChangedEventArgs e) => FinishRename(sender as TextBox, true);

    /// <summary>창 어디를 누르든 이름 상자 바깥이면 확정한다.</summary>
    void OnRenameOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (_renameBox is not { } box) return;
        // Clicks on the box or any element inside it keep the edit going.
        if (e.OriginalSource is Visual v && (ReferenceEquals(v, box) || box.IsAncestorOf(v))) return;
        FinishRename(box, true);
    }

    void FinishRename(TextBox? box, bool commit)
    {
        // The first call clears _renaming, so later end paths return here. That includes the
        // LostFocus raised by FolderTree.Focus below.
        if (_renaming is not { } row || box is null) return;
        _renaming = null;
        _renameBox = null;
        PreviewMouseDown -= OnRenameOutsideClick;
        row.Editing = false;
        var name = box.Text.Trim();
        // Focus moves only after the rename state is cleared, so the resulting LostFocus call is a
        // no-op.
        FolderTree.Focus();
        // Cancel, an empty or whitespace-only name, or an identical name ends here without
        // touching disk. The comparison is case-sensitive, so a change of letter case alone goes
        // ahead.
        if (!commit || name.Length == 0 || name == row.Name) return;
        if (row.IsFile) RenameFile(row.FullPath, name);
        else if (row.IsRoot) RenameRoot(name);
        else
        {
            // 보던 것을 쥔 채 폴더를 옮기므로 저장을 마저 쓰고 이름을 바꾼다
            ShotBoards.WaitAll();
            try
            {
                // Rename returns the new full path. Its relative form is taken before Reload so
                // the renamed row can be selected again afterwards.
                var to = LibraryFiles.Rename(row.Node!.FullPath, name);
                var movedRel = _state?.RelativeOf(to);
                // The old path is read from row.Node, which is still valid because Reload hasn't
                // run yet.
                Moved(row.Node!.FullPath, to);
                RecordMoves("이름 바꾸기", [(row.Node!.FullPath, to)]);
                Reload();
                if (movedRel is not null && RowOf(movedRel) is { } newRow)
                {
                    // The flag is raised only around the assignment, marking this selection change
                    // as made by code.
                    _syncingTree = true;
                    FolderTree.SelectedItem = newRow;
                    _syncingTree = false;
                }
                StatusText.Text = "폴더 이름을 바꿨습니다 · " + Path.GetFileName(to);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = "이름을 바꾸지 못했습니다 · " + FileErrors.Describe(e);
            }
        }
    }

    /// <summary>저장 폴더(볼트) 머리 줄의 이름 바꾸기. 저장 폴더를 옮긴 뒤 새 자리로 따라간다.</summary>
    void RenameRoot(string name)
    {
        // The path is normalized without a trailing separator, matching the normalization
        // FollowRoot applies to its from argument.
        var from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SaveFolder));
        // Pending and buffered board writes finish before the library closes and the root
        // directory is renamed.
        ShotBoards.WaitAll();
        ShotBoards.FlushAll();
        CloseLibrary();          // 보던 폴더째 옮기므로 닫는다
        string to;
        try
        {
            to = LibraryFiles.Rename(from, name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // On failure the tree is reloaded at the old root, which CloseLibrary had closed.
            Reload();
            StatusText.Text = "볼트 이름을 바꾸지 못했습니다 · " + FileErrors.Describe(e);
            return;
        }
        // False picks the "vault renamed" status wording.
        FollowRoot(from, to, false);
    }

    /// <summary>저장 폴더(볼트)를 옮긴(또는 탐색기에서 이름을 바꾼) 자리로 따라간다 — 저장 폴더
    /// 주소를 새 자리로 잇고, 보던 캔버스가 폴더째 옮겨 갔으면 잡은 파일도 잇는다.</summary>
    void FollowRoot(string from, string to, bool renamedOutside)
    {
        // FollowRoot does nothing unless SaveFolder still equals the old path and the new
        // directory exists, so repeated or stale notices are ignored.
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        if (!SamePath(SaveFolder, from) || !Directory.Exists(to)) return;
        CloseLibrary();
        try
        {
            // The directory setting, open workspace paths, tab names, held board path and capture
            // folder are moved in that order.
            ShotHost.Common.SetShotDirectory(to);
            ShotWorkspace.Moved(from, to);
            RefreshTabNames();
            // 보던 캔버스가 폴더째 옮겨 갔으면 잡은 파일을 잇는다
            if (ShotHost.Shot.ShotBoard is { } boardPath && LibraryFiles.Inside(from, boardPath))
                try { ShotHost.Shot.SetShotBoard(Path.Combine(to, Path.GetRelativePath(from, boardPath))); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // An IO failure while rebasing the board path is swallowed above, so the capture
            // folder is still followed.
            FollowCaptureFolder(from, to);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Reload();
            StatusText.Text = "저장 폴더를 따라가지 못했습니다 · " + FileErrors.Describe(e);
            return;
        }
        Reload();
        // The title is refreshed only while the shown session is the board itself.
        if (_board is not null && ReferenceEquals(_session, _board)) UpdateTitle();
        StatusText.Text = (renamedOutside ? "저장 폴더 이름이 바뀌어 따라갔습니다 · " : "볼트 이름을 바꿨습니다 · ") + to;
    }

    /// <summary>저장 폴더가 없어졌으면 트리를 다시 읽는다.</summary>
    void RootGone(string root)
    {
        // The tree reloads only for the current root, and only once it no longer exists.
        if (!SamePath(SaveFolder, root) || Directory.Exists(root)) return;
        Reload();
    }

    /// <summary>저장 폴더가 밖에서 자리를 옮겨 옛 자리가 없어진 것을 알았을 때의 되짚기.
    /// 옮긴 곳을 찾으면 그리로 바꿀지 묻고, 찾지 못하면 놓쳤다는 줄만 적는다.</summary>
    void OfferMissingRoot()
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SaveFolder));
        // Add returns false for a root already handled, so each missing root is offered at most
        // once.
        if (Directory.Exists(root) || !_missingAsked.Add(root)) return;
        var lost = "저장 폴더 \"" + Path.GetFileName(root) + "\" 가 없습니다(이름이 바뀌었거나 지워졌습니다) · 아래 저장 위치의 \"…\" 로 다시 고르세요";
        if (GuessMovedRoot(root) is not { } found)
        {
            StatusText.Text = lost;   // 확인 대화는 띄우지 않는다
            return;
        }
        // Declining leaves the setting unchanged and shows the same message as when nothing was
        // found.
        if (AxMessage.Confirm(this, "저장 폴더를 \"" + Path.GetFileName(found) + "\" 로 바꿀까요?",
                "\"" + Path.GetFileName(root) + "\" 가 없습니다 · 탐색기에서 이름이 바뀐 것 같습니다.",
                "바꾸기", "취소", AxMessageIcon.None, false, "없는 폴더 · " + root + "\n찾은 폴더 · " + found))
            FollowRoot(root, found, true);
        else
            StatusText.Text = lost;
    }

    /// <summary>사라진 저장 폴더가 옮겨 간 곳을 추측한다 — 같은 부모 안의 숨김 아닌 폴더 중
    /// 라이브러리 표식을 가진 것이 하나면 그것, 표식이 없고 폴더가 하나뿐이면 그것. 없으면 null.</summary>
    public static string? GuessMovedRoot(string missing)
    {
        try
        {
            // Without a non-empty, existing parent there is nothing to search.
            if (Path.GetDirectoryName(missing) is not { Length: > 0 } parent || !Directory.Exists(parent)) return null;
            var dirs = new DirectoryInfo(parent).GetDirectories().Where(d => !IsHiddenFolder(d)).ToList();
            // A folder counts as marked if it holds the library JSON file or the thumbnail folder.
            var marked = dirs.Where(d => File.Exists(Path.Combine(d.FullName, ".axe-library.json"))
                || Directory.Exists(Path.Combine(d.FullName, ".axe-thumbs"))).ToList();
            if (marked.Count == 1) return marked[0].FullName;
            // Example: marked A plus unmarked B gives A. Two unmarked folders give null, and so do
            // two marked ones. A single unmarked folder C gives C.
            return marked.Count == 0 && dirs.Count == 1 ? dirs[0].FullName : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    #endregion

    #region 휴지통으로 보내기와 컨텍스트 메뉴

    /// <summary>고른 줄에서 지울 파일과 폴더를 가른다. 저장 폴더 머리 줄은 빠진다.</summary>
    static TreeDeletePlan DeletePlan(IEnumerable<FolderRowItem> rows)
    {
        // Root rows are dropped, so the storage root never enters a plan.
        var targets = rows.Where(r => !r.IsRoot).ToList();
        return new TreeDeletePlan(
            targets.Where(r => r.IsFile).Select(r => r.FullPath).ToList(),
            targets.Where(r => !r.IsFile).Select(r => r.FullPath).ToList());
    }

    /// <summary>고른 줄을 휴지통으로 보낸다. `ask` 가 false 면 확인을 생략한다.</summary>
    async Task TrashRows(IEnumerable<FolderRowItem> rows, bool ask = true)
    {
        var plan = DeletePlan(rows);
        // 다른 고른 폴더 안에 든 폴더·파일은 따로 보내지 않는다
        var folders = plan.Folders.Where(f => !plan.Folders.Any(o => !SamePath(o, f) && LibraryFiles.Inside(o, f))).ToList();
        // Files whose containing directory lies inside a kept folder go with that folder.
        var files = plan.Files.Where(f => !folders.Any(d => LibraryFiles.Inside(d, Path.GetDirectoryName(f) ?? ""))).ToList();
        if (files.Count + folders.Count == 0) return;
        // Example: 2 files and 1 folder read "파일 2개 · 폴더 1개(안에 든 것째)". A single item is shown by
        // name, a file without its extension.
        string what = string.Join(" · ", new[]
        {
            files.Count > 0 ? $"파일 {files.Count}개" : null,
            folders.Count > 0 ? $"폴더 {folders.Count}개(안에 든 것째)" : null
        }.OfType<string>());
        if (files.Count + folders.Count == 1)
            what = folders.Count == 1
                ? "\"" + Path.GetFileName(folders[0]) + "\" 폴더(안에 든 것째)"
                : "\"" + Path.GetFileNameWithoutExtension(files[0]) + "\"";
        // The context menu passes ask as false and skips this confirmation.
        if (ask && !AxMessage.Confirm(this, what + "을(를) 휴지통으로 보낼까요?", "휴지통에서 되살릴 수 있습니다 · Ctrl+Z 로 되돌리기", "휴지통으로", "취소", AxMessageIcon.None, false, null))
            return;
        // The next selection is picked before the rows disappear.
        var next = NextAfterDelete();
        var sent = new List<string>();
        // Files go first, then folders; the paths each reports as sent are collected.
        if (files.Count > 0) sent.AddRange(await TrashFiles(files));
        if (folders.Count > 0) sent.AddRange(await TrashFolders(folders));
        // 하나라도 보냈으면 되살리기를 실행 취소에 쌓는다
        if (sent.Count > 0)
        {
            // The undo entry holds only the sent paths, and only if at least one was sent.
            PushUndo(new FileOp("휴지통으로 보내기", [], [], sent));
            // Appended to whatever status the trash calls left.
            StatusText.Text += " · Ctrl+Z 로 되돌리기";
        }
        SelectAfterDelete(next);
    }

    /// <summary>폴더를 휴지통으로 보낸다. 보내기 전에 안쪽 캔버스의 변경을 마저 쓰고,
    /// 보낸 뒤 그 안의 파일을 잊는다.</summary>
    async Task<List<string>> TrashFolders(List<string> folders)
    {
        // Each known file under a chosen folder is prepared: a dirty board is saved and its
        // pending writes awaited. A single failed save aborts the whole folder send and returns an
        // empty list.
        foreach (var f in _files!.Where(f => folders.Any(d => LibraryFiles.Inside(d, f.FullName))).ToList())
        {
            var loaded = ShotWorkspace.Find(f.FullName);
            if (loaded is { Dirty: true, Scene.IsBoard: true } && !ShotBoards.Save(loaded, out var problem))
            {
                StatusText.Text = "보드를 저장하지 못해 휴지통으로 보내지 않았습니다 · " + problem;
                return [];
            }
            ShotBoards.WaitWrites(f.FullName);
        }
        WaitCaptureSave();
        StatusText.Text = $"휴지통으로 보내는 중 · 폴더 {folders.Count}개";
        var (sent, failed, deleted) = await RecycleBin.SendManyAsync(folders, this);
        // Only sent folders that no longer exist on disk are treated as gone.
        var gone = sent.Where(g => !Directory.Exists(g)).ToList();
        // 여는 중인 시트가 보낸 폴더 안에 있으면 그 열기는 버린다
        if (_openingPath is { } opening && gone.Any(g => LibraryFiles.Inside(g, opening.Path))) _openGeneration++;
        foreach (var f in _files!.Where(f => gone.Any(g => LibraryFiles.Inside(g, f.FullName))).ToList())
        {
            // Non-board files that went to the bin, rather than being deleted outright, keep their
            // unsaved edits through KeepTrashedEdit.
            if (!ShotBoards.IsBoardFile(f.Name) && !deleted.Any(g => LibraryFiles.Inside(g, f.FullName)))
            {
                var loaded = ShotWorkspace.Find(f.FullName);
                if (loaded is { Dirty: true }) KeepTrashedEdit(loaded);
            }
            // 캔버스면 잊고, 아니면 보고 있을 때 닫는다
            if (ShotBoards.IsBoardFile(f.Name)) ForgetBoard(f.FullName);
            else CloseIfShowing(f.FullName);
            ForgetDeleted(f.FullName);
        }
        // Gone folders are removed from the tree state before it is saved.
        foreach (var g in gone) _state?.Removed(g);
        // 캡처 폴더나 그것을 담은 폴더를 보냈으면 저장 폴더로 되돌린다
        if (gone.Any(g => LibraryFiles.Inside(g, ShotHost.Common.ShotCaptureDirectory))) SetCaptureFolder(null);
        _state?.Save();
        Reload();
        StatusText.Text = failed.Count == 0 ? $"폴더 {gone.Count}개를 휴지통으로" : $"폴더 {gone.Count}개를 휴지통으로 · {failed.Count}개 못 함 · {failed[0].Error}";
        // Folders in deleted are left out, so the undo entry lists only what went to the bin.
        return sent.Where(g => !deleted.Contains(g)).ToList();
    }

    /// <summary>고른 줄을 휴지통으로 보낸다.</summary>
    void DeleteSelected() => _ = TrashRows(FolderTree.SelectedItems.OfType<FolderRowItem>());

    /// <summary>캡처 폴더를 정한다. 저장 폴더 자신이면 설정을 비운다.</summary>
    void SetCaptureFolder(string? path)
    {
        // Choosing the storage folder itself stores null instead of its path.
        if (path is not null && SamePath(path, SaveFolder)) path = null;
        try
        {
            ShotHost.Common.SetShotCapture(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "설정을 저장하지 못했습니다 · " + FileErrors.Describe(e);
            return;
        }
        MarkCaptureFolder();
        var target = ShotHost.Common.ShotCaptureDirectory;
        // The root shows as its name plus "(맨 위)"; otherwise the path relative to SaveFolder, such
        // as "shots/today".
        StatusText.Text = "캡처 폴더 · " +
            (SamePath(target, SaveFolder) ? Path.GetFileName(Path.TrimEndingDirectorySeparator(target)) + " (맨 위)"
                                             : Path.GetRelativePath(SaveFolder, target));
    }

    /// <summary>트리 줄의 캡처 폴더 표식을 캡처 설정 경로에 맞춘다.</summary>
    void MarkCaptureFolder()
    {
        var target = ShotHost.Common.ShotCaptureDirectory;
        // Only folder rows can carry the mark; file rows are always cleared.
        foreach (var x in _treeRows) x.IsCapture = !x.IsFile && SamePath(x.FullPath, target);
    }

    /// <summary>폴더 트리의 컨텍스트 메뉴를 누른 줄과 고른 줄에 맞춰 채운다.</summary>
    void OnTreeMenu(object sender, ContextMenuEventArgs e)
    {
        // The menu is rebuilt from scratch on every open.
        var menu = FolderTree.ContextMenu!;
        menu.Items.Clear();
        // 줄 위에서 누르면 그 줄, 아니면(빈 곳) 맨 위 줄 = 저장 폴더
        var row = RowAt(e.OriginalSource) ?? _treeRows.FirstOrDefault(r => r.IsRoot);
        // With no row at all, handling the event suppresses an empty menu.
        if (row is null) { e.Handled = true; return; }
        // Right-clicking an unselected row makes it the only selection; a row already in a
        // multi-selection keeps that selection.
        if (!FolderTree.SelectedItems.Contains(row))
        {
            _syncingTree = true;
            try { FolderTree.SelectedItems.Clear(); FolderTree.SelectedItem = row; }
            finally { _syncingTree = false; }
        }
        var rows = FolderTree.SelectedItems.OfType<FolderRowItem>().ToList();
        bool single = rows.Count == 1;
        var plan = DeletePlan(rows);
        // Single folder rows get the capture option, checked when the row is already the capture
        // folder.
        if (single && !row.IsFile)
            menu.Items.Add(AxToolbar.MenuLine("캡처 폴더로 지정", "Icon.Shot", () => SetCaptureFolder(row.FullPath), row.IsCapture));
        if (single) menu.Items.Add(AxToolbar.MenuLine("탐색기에서 보기", "Icon.FolderOpen", () => ShotHost.OpenExplorer(row.FullPath)));
        if (single && row.IsFile)
            menu.Items.Add(AxToolbar.MenuLine(row.IsBoard ? "캔버스 열기" : IsVideoPath(row.FullPath) ? "재생" : "작도에서 열기", row.IsBoard ? "Icon.Edit" : IsVideoPath(row.FullPath) ? "Icon.Play" : "Icon.Arrow", () => row.Activate(), null, "Enter"));
        if (single && !row.IsFile)
        {
            menu.Items.Add(AxToolbar.MenuLine("새 폴더", "Icon.Plus", () => NewFolderAt(row.FullPath), null, "Ctrl+Shift+N"));
            menu.Items.Add(AxToolbar.MenuLine("새 캔버스 만들기", "Icon.Pen", () => NewCanvas(row.Node!)));
        }
        if (single)
            menu.Items.Add(AxToolbar.MenuLine("붙여넣기", "Icon.Plus", () => _ = PasteIntoRow(row.FullPath), null, "Ctrl+V"));
        if (single) menu.Items.Add(AxToolbar.MenuLine(row.IsRoot ? "볼트 이름 변경" : "이름 변경", "Icon.Edit", () => StartRename(row), null, "F2"));
        menu.Items.Add(AxToolbar.MenuLine("경로 복사" + PickedSuffix(rows.Count), "Icon.Link", () => CopyTreePaths()));
        // The separator and trash entry appear only when the plan is non-empty, so a root-only
        // selection gets neither.
        if (plan.Files.Count > 0 || plan.Folders.Count > 0) menu.Items.Add(new Separator());
        if (plan.Files.Count > 0 || plan.Folders.Count > 0)
            menu.Items.Add(Danger(AxToolbar.MenuLine("휴지통으로 보내기" + PickedSuffix(plan.Files.Count + plan.Folders.Count)
                + (plan.Folders.Count > 0 ? " · 폴더는 안에 든 것째" : ""), "Icon.Trash", () => _ = TrashRows(FolderTree.SelectedItems.OfType<FolderRowItem>(), false), null, "Delete")));
        AddSendLine(menu, TreeSendPaths());
    }

    // ---- 트리 메뉴의 파일 명령

    private void CopyTreePaths() => CopyPaths(FolderTree.SelectedItems.OfType<FolderRowItem>().Select(r => r.FullPath));

    /// <summary>
    /// The path is mapped to a relative path, then to a scanned node. If either step finds nothing,
    /// null reaches NewFolder.
    /// </summary>
    private void NewFolderAt(string path) => NewFolder(_scan?.Find(_state?.RelativeOf(path)));

    /// <summary>트리 줄에 붙이기 — 파일 줄이면 그 파일이 든 폴더로.</summary>
    private Task PasteIntoRow(string path)
    {
        // File rows paste into their containing folder, and a path with no parent falls back to
        // SaveFolder. The paste runs synchronously, and an already completed task is returned.
        PasteInto(Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path) ?? SaveFolder);
        return Task.CompletedTask;
    }

    #endregion
}
