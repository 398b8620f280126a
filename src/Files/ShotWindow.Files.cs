/*
 * Undoes the last recorded file operation, puts tree selections on the clipboard as a cut or copy,
 * settles name clashes at a move target, and drives renaming, tree navigation and tree rebuilding
 * for the window. Undo moves entries back off the UI thread, removes what the operation created,
 * then restores what it recycled, and finally saves the library state and reloads. The tree keeps
 * one flat list of rows in _treeRows; building, inserting and selecting all edit that list or the
 * selection while _syncingTree is raised. Folder lookups go through _scan, and paths become
 * relative keys through _state; when either is missing, most of these methods do nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using EVRARO;
using AX.Shot;
using PELTAVIA.Diag;
using Velopack;
using AX.Opt;

namespace EVRARO;

public partial class ShotWindow
{
    /// <summary>
    /// Steps run in a fixed order: wait for pending board and capture writes, move entries back,
    /// deal with created paths, restore recycled paths, then save state and reload the view. With
    /// an empty undo stack only the status text changes.
    /// </summary>
    private async Task UndoLastFileOp()
    {
        if (!_fileUndo.TryPop(out var op))
        {
            StatusText.Text = "되돌릴 파일 작업이 없습니다";
            return;
        }
        ShotBoards.WaitAll();
        WaitCaptureSave();
        var failed = new List<string>();
        // Moves are undone last to first, so a chain such as x→y followed by y→z becomes z→y and
        // then y→x, and each target name is free again before it is reused.
        var moves = op.Moves.AsEnumerable().Reverse().ToList();
        // A failing move is noted as a problem and the loop goes on; only moves that worked are
        // returned as (from, to) pairs and passed to Moved.
        var (movedBack, problems) = await OffUi(() =>
        {
            var outcome = new List<(string Was, string Now)>();
            var problems = new List<string>();
            foreach (var (was, now) in moves)
            {
                try
                {
                    LibraryFiles.MoveTo(now, was);
                    outcome.Add((now, was));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException)
                {
                    problems.Add(FileErrors.Describe(e));
                }
            }
            return (outcome, problems);
        });
        failed.AddRange(problems);
        Moved(movedBack, false);
        var trashed = new List<string>();
        // An empty created folder is deleted outright, while a folder with entries goes whole to
        // the recycle bin. Created files are either set aside or collected here to be trashed
        // together in one call.
        foreach (var path in op.Created)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(path).Any())
                        Directory.Delete(path);
                    else
                        RecycleBin.Send(path, this);            // 채워진 폴더는 통째로
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
                {
                    failed.Add(FileErrors.Describe(e));
                }
                continue;
            }
            // This file's name also appears in the list restored below, so it is renamed before it
            // is recycled; the restore can then put the earlier file back under the same name.
            if (File.Exists(path) && op.Trashed?.Contains(path, StringComparer.OrdinalIgnoreCase) == true) TrashAside(path, failed);
            else if (File.Exists(path)) trashed.Add(path);
        }
        if (trashed.Count > 0) await TrashFiles(trashed);
        // Recycled paths come back newest first. Restore returning false is shown as not being in
        // the trash, and only restored paths get a state update and RestoreTrashedEdit.
        foreach (var path in (op.Trashed ?? []).Reverse())
        {
            try
            {
                if (RecycleBin.Restore(path))
                {
                    _state?.Restored(path);
                    RestoreTrashedEdit(path);
                }
                else failed.Add("휴지통에 없습니다 · " + Path.GetFileName(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed.Add(FileErrors.Describe(e));
            }
        }
        _state?.Save();
        Reload(null);
        // The status gives the number of failures but quotes only the first one.
        StatusText.Text = failed.Count > 0
            ? $"되돌리기 · {op.Label} · {failed.Count}건 실패 — {failed[0]}" : "되돌렸습니다 · " + op.Label;
    }

    /// <summary>이름을 바꿔 휴지통으로 보낸다 — 실패하면 목록에 남긴다.</summary>
    private void TrashAside(string path, List<string> failed)
    {
        // The board or preview is released and the path is dropped from the deleted list and the
        // state before it moves. The "N" GUID format gives 32 hex digits with no hyphens, and
        // [..6] keeps the first six, so "a.png" becomes "a (되돌린 복사본 3f9a1c).png". If recycling
        // then fails, the renamed file stays next to the original name.
        try
        {
            if (ShotBoards.IsBoardFile(path)) { ShotBoards.WaitWrites(path); ForgetBoard(path); }
            else CloseIfShowing(path);
            ForgetDeleted(path);
            _state?.Removed(path);
            var dir = Path.GetDirectoryName(path) ?? "";
            var moved = Path.Combine(dir,
                $"{Path.GetFileNameWithoutExtension(path)} (되돌린 복사본 {Guid.NewGuid().ToString("N")[..6]}){Path.GetExtension(path)}");
            File.Move(path, moved);
            new Recycler(this).Send(moved);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            failed.Add(FileErrors.Describe(e));
        }
    }

    // ---------- 잘라내기·붙이기 ----------
    /// <summary>트리에서 고른 것을 클립보드에 싣는다 — 잘라내기면 이동으로 표시한다.</summary>
    private void CopyTreeFiles(bool cut)
    {
        // Root rows are left out. When nothing else is selected, the clipboard is not touched.
        var paths = FolderTree.SelectedItems.OfType<FolderRowItem>()
            .Where(r => !r.IsRoot).Select(r => r.FullPath).ToList();
        if (paths.Count == 0) return;
        var files = new StringCollection();
        files.AddRange(paths.ToArray());
        var data = new DataObject();
        data.SetFileDropList(files);
        // The effect is written as a 4-byte int: 2 for move (cut) and 1 for copy. IsCut reads the
        // same value back.
        data.SetData(PreferredEffect, new MemoryStream(BitConverter.GetBytes(cut ? 2 : 1)));  // 2=move · 1=copy
        try
        {
            // Passing true keeps the data on the clipboard after the process exits. A COMException
            // here means another process is holding the clipboard.
            Clipboard.SetDataObject(data, true);
            StatusText.Text = (cut ? "잘라냈습니다 · " : "복사했습니다 · ") +
                $"{(paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count}개")} · 붙일 폴더에서 Ctrl+V";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            StatusText.Text = "클립보드가 바빠 복사하지 못했습니다 · 다시 눌러 주세요";
        }
    }

    /// <summary>
    /// Only the move bit is tested, so a stored 2 or 3 counts as a cut and 1 counts as a copy. Data
    /// that is missing, shorter than 4 bytes or unreadable counts as a copy.
    /// </summary>
    private static bool IsCut(IDataObject data)
    {
        try
        {
            return data.GetData(PreferredEffect) is MemoryStream ms && ms.Length >= 4
                && (BitConverter.ToInt32(ms.ToArray(), 0) & 2) != 0;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Returns false with nothing changed when there is no scan, the folder is not a scanned
    /// library folder, or any source lies outside SaveFolder. After a move the clipboard is cleared
    /// so the same cut cannot be pasted twice; a busy clipboard is ignored.
    /// </summary>
    private bool PasteCut(string[] paths, string folder)
    {
        var scan = _scan;
        var rel = scan == null ? null : _state?.RelativeOf(folder);
        if (rel == null || scan!.Find(rel) is not { } node) return false;
        if (!paths.All(p => LibraryFiles.Inside(SaveFolder, p))) return false;    // 저장 폴더 밖에서 온 것은 같은 뜻의 이동이 아니다
        MoveInto(paths, node, false);
        try { Clipboard.Clear(); } catch (System.Runtime.InteropServices.COMException) { }
        return true;
    }

    /// <summary>이동할 것들 가운데 목적지에 같은 이름이 있으면 — 어떻게 할지를 한 번에 묻는다.</summary>
    private ClashChoice? AskClash(IReadOnlyList<string> paths, string folder, out List<string> replaced, out string? problem)
    {
        // Entries already in the target folder are not clashes. The trailing separator is trimmed
        // first, so a folder path "x\y\" still gives the name "y".
        replaced = [];
        problem = null;
        var clash = paths
            .Where(p => !SamePath(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(p)) ?? "", folder))
            .Select(p => Path.Combine(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(p))))
            .Where(t => File.Exists(t) || Directory.Exists(t)).ToList();
        // With no clash there is no dialog, and null tells the caller to move everything as it is.
        if (clash.Count == 0) return null;
        var lead = clash.Count == 1 ? $"\"{Path.GetFileName(clash[0])}\" 이(가)" : $"같은 이름 {clash.Count}개가";
        var ans = AxMessage.Choose(this, lead + " 이미 있습니다",
            "바꾸면 있던 파일은 휴지통으로 · 둘 다 두면 새 것은 \"이름 (2)\" 입니다.",
            "바꾸기", "둘 다 두기", "건너뛰기", detail: clash.Count > 1
                ? string.Join("\n", clash.Select(Path.GetFileName)) : null);
        // First means replace and Second means keep both. Any other answer, such as closing the
        // dialog, means skip.
        if (ans != AxAnswer.First) return ans == AxAnswer.Second ? ClashChoice.KeepBoth : ClashChoice.Skip;
        var files = clash.Where(File.Exists).ToList();            // 디렉터리가 남은 것은 MoveInto가 실패로 잡는다
        var recycler = new Recycler(this);
        foreach (var c in files)
        {
            try
            {
                if (ShotBoards.IsBoardFile(c)) ShotBoards.WaitWrites(c);   // 막 쓰는 중인 것은 기다린 뒤 치운다
                // Fits is checked before the send, and only entries that fitted are listed in
                // replaced, using their full path.
                var fits = RecycleBin.Fits(c);
                recycler.Send(c);
                if (fits) replaced.Add(Path.GetFullPath(c));
                if (ShotBoards.IsBoardFile(c)) ForgetBoard(c);
                else CloseIfShowing(c);
                ForgetDeleted(c);
                _state?.Removed(c);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // Only the first failure is kept. The method still returns Replace when some sends
                // fail.
                problem ??= Path.GetFileName(c) + " 을(를) 휴지통으로 보내지 못했습니다 · " + FileErrors.Describe(e);
            }
        }
        return ClashChoice.Replace;
    }

    /// <summary>
    /// Keeps a path if its parent is already the target folder, or if no file or folder of that
    /// name exists there. For example, with target "D:\a" and an existing "D:\a\x.png", the path
    /// "D:\b\x.png" is dropped.
    /// </summary>
    private static string[] WithoutClashes(IEnumerable<string> paths, string folder) => paths
        .Where(p => SamePath(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(p)) ?? "", folder)
                    || (!File.Exists(Path.Combine(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(p))))
                        && !Directory.Exists(Path.Combine(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(p))))))
        .ToArray();

    // ---------- 이름 바꾸기 ----------
    /// <summary>느린 두 번 클릭으로 이름 바꾸기를 시작한다 — 시스템 더블클릭 시간보다 조금 더 기다린 뒤,
    /// 그사이 선택이 바뀌었거나 이미 이름을 바꾸는 중이면 시작하지 않는다.</summary>
    private void ArmSlowRename(FolderRowItem row)
    {
        // Any earlier timer is cancelled first, so at most one rename is armed at a time. The
        // interval is the Win32 double-click time plus 60 ms, for example 500 → 560 ms.
        CancelSlowRename();
        _slowRenameRow = row;
        _slowRename = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime() + 60),
        };
        _slowRename.Tick += (_, _) =>
        {
            // The row is read before cancelling because cancelling clears it. Cancelling also
            // stops the timer, so each arm fires at most once.
            var armed = _slowRenameRow;
            CancelSlowRename();
            if (armed != null && FolderTree.SelectedItems.Count == 1
                && ReferenceEquals(FolderTree.SelectedItem, armed) && _renaming == null)
                StartRename(armed);
        };
        _slowRename.Start();
    }

    private void CancelSlowRename()
    {
        _slowRename?.Stop();
        _slowRename = null;
        _slowRenameRow = null;
    }

    /// <summary>트리 선택을 비우고 포커스를 트리에 둔다.</summary>
    private void ClearTreeSelection()
    {
        // The flag is cleared in finally, so a throw from Clear cannot leave it raised.
        _syncingTree = true;
        try { FolderTree.SelectedItems.Clear(); }
        finally { _syncingTree = false; }
        FolderTree.Focus();
    }

    /// <summary>묶음 선택에서 다음에 둘 자리 — 마지막 선택 아래 행을 먼저, 없으면 첫 선택의 윗 행. 지울 것이 없으면 null.</summary>
    private string? NextAfterDelete()
    {
        // Rows 0–5 with {2,3} chosen give row 4. With {4,5} chosen nothing follows, so row 3 (just
        // above the first chosen row) is used. A lone chosen row 0 with nothing after it gives
        // null.
        var chosen = FolderTree.SelectedItems.OfType<FolderRowItem>().ToHashSet();
        if (chosen.Count == 0) return null;
        var last = _treeRows.Select((r, i) => (r, i)).Where(x => chosen.Contains(x.r)).Max(x => x.i);
        var first = _treeRows.Select((r, i) => (r, i)).Where(x => chosen.Contains(x.r)).Min(x => x.i);
        var next = _treeRows.Skip(last + 1).FirstOrDefault(r => !chosen.Contains(r))
                   ?? (first > 0 ? _treeRows[first - 1] : null);
        return next?.FullPath;
    }

    /// <summary>지운 뒤 남은 자리를 고른다 — 화면이 가라앉은 뒤에.</summary>
    private void SelectAfterDelete(string path)
    {
        if (path == null) return;
        // Deferred to ApplicationIdle, so it runs after the reload and layout work already queued.
        Dispatcher.BeginInvoke(() =>
        {
            if (!string.Equals(_state?.RelativeOf(Path.GetDirectoryName(path) ?? ""), _shownFolder,
                    System.StringComparison.OrdinalIgnoreCase))
                return;                                      // 지운 곳을 이미 떠났다 — 남아 있을 자리를 잡지 않는다
            // If the named file is still listed it is picked and scrolled into view. Otherwise the
            // first gallery item is picked, and an empty gallery clears the selection.
            if (FileOn(path) is { } item)
            {
                Pick(item, false);
                Gallery.ScrollIntoView(item);
            }
            else if (Gallery.Items.Count > 0)                // 다음 이름이 없을 때만 첫 칸
            {
                var first = Gallery.Items[0];
                ShowFolder(_shownFolder ?? "");
                Pick(first, false);
            }
            // 남은 파일이 없으면 선택을 비운다
            else ClearSelection();
        }, DispatcherPriority.ApplicationIdle);
    }

    // ---------- 트리 마우스 ----------
    private void HoverOpen(FolderRowItem? row)
    {
        // A new row only starts the clock. A later call on the same row more than 700 ms after
        // that opens it, for example calls at 0 and 800 ms, but only for a closed non-root folder
        // that has children.
        if (!ReferenceEquals(row, _hoverRow)) { _hoverRow = row; _hoverSince = DateTime.UtcNow; return; }
        if (row is { IsRoot: false, IsFile: false, HasChildren: true, Open: false }
            && DateTime.UtcNow - _hoverSince > TimeSpan.FromMilliseconds(700)) SetOpen(row, true);
    }

    // ---------- 이름 바꾸기 입력 제어 ----------
    /// <summary>이름에 쓸 수 없는 글자는 처음부터 들이지 않는다.</summary>
    private void OnRenameTextInput(object sender, TextCompositionEventArgs e)
    {
        // If the text holds any forbidden character it is rejected whole, not just that character.
        if (e.Text.IndexOfAny(BadNameChars) < 0) return;
        e.Handled = true;
        ShowNameTip(sender as TextBox);
    }

    private void OnRenamePasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only Unicode text is checked, and a paste holding any forbidden character is cancelled
        // whole.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string s || s.IndexOfAny(BadNameChars) < 0) return;
        e.CancelCommand();
        ShowNameTip(sender as TextBox);
    }

    private void ShowNameTip(TextBox? box)
    {
        if (box == null) return;
        // One tooltip is created lazily and reused, with its target moved to the current box. Each
        // call starts its own 3-second timer, which stops itself after closing the tip.
        _nameTip ??= new ToolTip
        {
            Content = "파일 이름에는 다음 문자를 쓸 수 없습니다:\n\\ / : * ? \" < > |",
            Placement = PlacementMode.Bottom,
        };
        _nameTip.PlacementTarget = box;
        _nameTip.IsOpen = true;
        var close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        close.Tick += (_, _) => { close.Stop(); if (_nameTip != null) _nameTip.IsOpen = false; };
        close.Start();
    }

    // ---------- 트리 행 선택 ----------
    private void GoUp()
    {
        var current = _shownFolder;
        // A null or empty folder is the root, which has no parent, so nothing happens.
        if (current == null || current.Length == 0) return;
        var parent = LibraryState.ParentOf(current);
        ShowFolder(parent);
        if (RowOf(parent) is { } row)
        {
            _syncingTree = true;
            try { FolderTree.SelectedItems.Clear(); FolderTree.SelectedItem = row; }
            finally { _syncingTree = false; }
            FolderTree.ScrollIntoView(row);
        }
    }

    /// <summary>→ — 바로 아래 행으로 선택을 내린다. 내렸으면 참.</summary>
    private bool GoFirstChild(FolderRowItem row)
    {
        // The next row in the flat list is taken; false means the row is missing or is the last
        // row. The container is focused so keyboard moves continue from the new row, and a
        // container that has not been generated is skipped.
        var index = _treeRows.IndexOf(row);
        if (index < 0 || index + 1 >= _treeRows.Count) return false;
        var child = _treeRows[index + 1];
        FolderTree.SelectedItems.Clear();
        FolderTree.SelectedItem = child;
        FolderTree.ScrollIntoView(child);
        (FolderTree.ItemContainerGenerator.ContainerFromItem(child) as ListBoxItem)?.Focus();
        return true;
    }

    // ---------- 새로고침 (글판 · 트리) ----------
    private void RefreshAll() => Reload(null, "다시 읽었습니다");

    internal DragPick? TreePick => _treePick;

    /// <summary>트리 캔버스의 레이아웃을 위치 선택부에 건넨다. 행 수가 레이아웃과 어긋난 동안에는 null.</summary>
    private DragPickMap? TreePickMap()
    {
        // When the panel cannot be found, or the row count differs from the layout during a
        // rebuild, null is returned so indexes never point at the wrong row.
        if (VisualFind.Child<TreeFlowPanel>(FolderTree) is not { } panel) return null;
        var layout = panel.Layout;
        var rows = _treeRows;
        if (layout.Count != rows.Count) return null;
        return new DragPickMap(layout.Count, i =>
        {
            var slot = layout[i];
            if (layout.IsFollower(i)) return slot;       // 뒤따르는 칸은 들여쓰기 없이 그대로
            // The row's indent is clamped to the slot width. A slot at X=0 that is 200 wide with
            // indent 24 gives Rect(24, y, 176, h); indent 300 gives width 0.
            var indent = Math.Min(rows[i].Indent.Left, slot.Width);
            return new Rect(slot.X + indent, slot.Y, slot.Width - indent, slot.Height);
        }, new Vector(0, panel.VerticalOffset));
    }

    // ---------- 왼쪽 트리 ----------
    private void HookFolders()
    {
        FolderTree.ItemsSource = _treeRows;
        FolderTree.SelectionChanged += OnTreeSelectionChanged;
        AltPick.Track(FolderTree);
        // Only file rows can be dragged. A click on empty space cancels a pending rename and
        // clears the selection unless Ctrl or Shift is held.
        _treePick = DragPick.Attach(FolderTree, new DragPickOptions
        {
            Map = TreePickMap,
            // 파일만 끈다
            Can = item => item is FolderRowItem { IsFile: true },
            EmptyClick = keys => { CancelSlowRename(); if ((keys & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None) ClearTreeSelection(); },
        });
        TreePick.Started += CancelSlowRename;
        TreePick.Ended += cancelled => { if (!cancelled) TreeSelectionSettled(); };
        FolderTree.PreviewMouseLeftButtonDown += OnTreeMouseDown;
        FolderTree.PreviewMouseMove += OnTreeMouseMove;
        FolderTree.PreviewMouseLeftButtonUp += OnTreeMouseUp;
        FolderTree.DragOver += OnTreeDragOver;
        FolderTree.PreviewMouseRightButtonDown += OnTreeRightPress;
        // WPF also raises DragLeave when the pointer crosses into a child element, so the drop
        // mark is cleared only when the point is really outside the tree's bounds.
        FolderTree.DragLeave += (_, e) =>
        {
            var at = e.GetPosition(FolderTree);
            if (at.X < 0 || at.Y < 0 || at.X >= FolderTree.ActualWidth || at.Y >= FolderTree.ActualHeight) ClearTreeDrop();
        };
        FolderTree.Drop += OnTreeDrop;

        Gallery.SelectionChanged += OnGallerySelectionForTree;     // 오른쪽 선택에 따라 왼쪽 선택이 바뀐다
    }

    /// <summary>트리 행을 다시 만든다. 아는 행은 다시 쓰고, 선택은 키로 되살린다.</summary>
    private void BuildTree()
    {
        // Without a scan and a state the tree is emptied. _latestPending is consumed on the first
        // build that has both.
        if (_scan is not { } scan || _state is not { } state) { _treeRows.Clear(); return; }
        if (_latestPending) { _latestPending = false; if (ShotHost.Common.ExplorerLatestOnly) OpenLatestOnly(); }
        // Selection is saved as keys, compared without case, because the row objects may be
        // replaced. Known rows are reused through Update so unchanged rows keep their identity.
        var selectedKeys = FolderTree.SelectedItems.OfType<FolderRowItem>()
            .Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var known = _treeRows.ToDictionary(r => r.Key, StringComparer.OrdinalIgnoreCase);
        var files = TreeFiles();
        ShowCollapseToggle(files);
        var view = TreeLook;
        var rows = (_treeView.Deep ? DeepRows(scan, files)
            : FolderRows.Flatten(scan.Tree, state, node => files.TryGetValue(node.FullPath, out var list) ? list : [],
                view, view.KeepsHandOrder ? null : TreeFileOrder())).Select(row =>
            known.TryGetValue(FolderRowItem.KeyOf(row), out var item) ? item.Update(row) : new FolderRowItem(row))
            .ToList();
        _syncingTree = true;
        try
        {
            // SequenceEqual over reused items means an unchanged tree keeps its collection, so the
            // list is not reset.
            if (!rows.SequenceEqual(_treeRows))         // 바뀌지 않았으면 다시 매지 않는다
            {
                _treeRows.Clear();
                foreach (var row in rows) _treeRows.Add(row);
            }
            FolderTree.SelectedItems.Clear();
            foreach (var row in rows) if (selectedKeys.Contains(row.Key)) FolderTree.SelectedItems.Add(row);
        }
        finally { _syncingTree = false; }
        MarkCaptureFolder();

        var shown = _shownFolder;
        // A shown folder that has vanished walks up to its nearest existing ancestor, for example
        // "a/b/c" → "a/b"; the empty root key ends the walk.
        if (shown != null && scan.Find(shown) == null)
        {
            var rel = shown;
            while (rel.Length > 0 && scan.Find(rel) == null) rel = LibraryState.ParentOf(rel);
            _shownFolder = rel;
            ShowPlace(null);
        }
        // 이름 바꾸기 직후의 재스캔 — 이름순으로 자리가 바뀌어도 그 폴더를 다시 잡는다
        if (_renameNext is { } next && rows.FirstOrDefault(r => !r.IsFile && string.Equals(r.Relative, next, StringComparison.OrdinalIgnoreCase)) is { } moved)
        {
            _renameNext = null;
            StartRename(moved);
        }
    }
    /// <summary>재스캔 없이 폴더의 파일 수를 바꾼다 — 위 폴더들의 전체 수도 함께.</summary>
    private void CountFile(string path, int change)
    {
        // The folder's own Count changes, and DeepCount changes on it and every ancestor. Adding a
        // file to "a/b" raises b.Count and the DeepCount of b, a and the root by one. An unscanned
        // folder is ignored.
        var scan = _scan;
        var rel = scan == null ? null : _state?.RelativeOf(System.IO.Path.GetDirectoryName(path) ?? "");
        if (rel == null || scan!.Find(rel) is not { } node) return;
        node.Count += change;
        for (var p = node; p != null; p = p.Parent) p.DeepCount += change;
    }

    private bool InsertTreeRow(FileInfo file)
    {
        // Returns false in the deep view, when the scan or state is missing, when the folder is
        // not scanned, when the file already has a row, or when the parent row is known but has no
        // children.
        if (_treeView.Deep || _scan is not { } scan || _state is not { } state) return false;
        var rel = state.RelativeOf(file.DirectoryName ?? "");
        if (rel == null || scan.Find(rel) is not { } node || FileRowOf(file.FullName) != null) return false;

        var parentRow = RowOf(rel);
        if (parentRow is { HasChildren: false }) return false;
        // A row is inserted only under an open parent or the root and when the file passes the
        // tree filter. Otherwise only the counts are refreshed, and true is still returned.
        if (parentRow is { Open: true } or { IsRoot: true }
            && TreePasses(file))
        {
            var compare = TreeLook.KeepsHandOrder ? FolderRows.HandOrder(node, state) : TreeFileOrder();
            var index = _treeRows.IndexOf(parentRow) + 1;
            // The scan goes forward from the parent row. It stops before the first file of the
            // same folder that sorts after the new file, skips deeper rows, and stops at any row
            // at the folder's depth or shallower.
            while (index < _treeRows.Count)
            {
                var existing = _treeRows[index];
                if (existing.IsFile && existing.Node == node)
                {
                    if (compare(existing.File!, file) > 0) break;
                    index++;
                    continue;
                }
                if (existing.Node.Depth <= node.Depth) break;
                index++;
            }
            _syncingTree = true;
            try { _treeRows.Insert(index, new FolderRowItem(new FolderRow(node, node.Depth + 1, false, false, file))); }
            finally { _syncingTree = false; }
        }
        // Every ancestor row that is present recounts, matching the DeepCount changes made by
        // CountFile.
        for (var current = node; current != null; current = current.Parent) RowOf(current.Relative)?.Recount();
        return true;
    }
}
