using EVRARO.Shot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace EVRARO;

public partial class ShotWindow : Window
{
    #region folder tree

    /// <summary>
    /// Flat rows for the deep view: the root row at depth 0, then every passing file at depth 1 in
    /// tree order. A file whose folder the scan does not know is attached to the root node.
    /// </summary>
    private List<FolderRow> DeepRows(LibraryScan scan, Dictionary<string, List<FileInfo>> files)
    {
        // Keys are trimmed the same way as the keys from TreeFiles, so lookups match with or
        // without a trailing separator.
        var nodes = LibraryScan.All(scan.Tree)
            .ToDictionary(n => Path.TrimEndingDirectorySeparator(n.FullPath), StringComparer.OrdinalIgnoreCase);
        var pairs = files.SelectMany(p => p.Value.Select(file => (
            node: nodes.TryGetValue(p.Key, out var known) ? known : scan.Tree, file))).ToList();
        var order = TreeFileOrder();
        pairs.Sort((a, b) => order(a.file, b.file));
        var rows = new List<FolderRow> { new(scan.Tree, 0, true, pairs.Count > 0, null) };
        rows.AddRange(pairs.Select(x => new FolderRow(x.node, 1, false, false, x.file)));
        return rows;
    }

    private Dictionary<string, List<FileInfo>> TreeFiles()
    {
        var by = new Dictionary<string, List<FileInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _files)
        {
            if (TreePasses(f))
            {
                // Files are grouped by their directory without a trailing separator, and the
                // grouping ignores case.
                var dir = Path.TrimEndingDirectorySeparator(f.DirectoryName ?? "");
                if (!by.TryGetValue(dir, out var list)) by[dir] = list = [];
                list.Add(f);
            }
        }
        return by;
    }

    /// <summary>
    /// Returns folder rows only. File rows carry their folder's Relative value, so without the
    /// filter a file row could match.
    /// </summary>
    private FolderRowItem? RowOf(string relative) =>
        _treeRows.FirstOrDefault(r => !r.IsFile && string.Equals(r.Relative, relative, StringComparison.OrdinalIgnoreCase));

    private FolderRowItem? FileRowOf(string path) => _treeRows.FirstOrDefault(r =>
    {
        var file = r.File;
        return file != null && string.Equals(file.FullName, path, StringComparison.OrdinalIgnoreCase);
    });

    /// <summary>Opens every ancestor folder and highlights the file's row.</summary>
    private void RevealInTree(string path)
    {
        var state = _state;
        // A file outside the library has no relative folder and is left alone.
        if (state?.RelativeOf(Path.GetDirectoryName(path) ?? "") is not { } relative) return;
        var opened = false;
        // Opens each ancestor, from the file's folder upwards, stopping at the empty relative
        // path.
        for (var step = relative; step.Length > 0; step = LibraryState.ParentOf(step))
        {
            if (!state.IsOpen(step)) { state.SetOpen(step, true); opened = true; }
        }
        // The state is saved and the tree rebuilt only when an ancestor was actually closed.
        if (opened) { state.Save(); BuildTree(); }
        if (FileRowOf(path) is not { } row) return;
        // The flag keeps the tree's selection handler from previewing or showing a folder for this
        // selection set in code.
        _syncingTree = true;
        try
        {
            FolderTree.SelectedItems.Clear();
            FolderTree.SelectedItem = row;
        }
        finally { _syncingTree = false; }
        FolderTree.ScrollIntoView(row);
    }

    /// <summary>Gallery selection drags the tree along once a gallery drag ends.</summary>
    private void OnGallerySelectionForTree(object sender, SelectionChangedEventArgs e)
    {
        // During a gallery drag-select the selection changes on every move. The tree follows once
        // the drag ends.
        if (_galleryPick?.IsActive == true) return;
        FollowGalleryInTree();
    }

    /// <summary>Reveals the single selected gallery item's file in the tree.</summary>
    private void FollowGalleryInTree()
    {
        // Selections set in code and multi-selections are not mirrored into the tree.
        if (_syncingGallery || Gallery.SelectedItems.Count != 1) return;
        if (Gallery.SelectedItem is not ShotItem item) return;
        RevealInTree(item.Path);
    }

    /// <summary>Selects a gallery item, scrolls to it and plays the selection pulse once its tile is loaded.</summary>
    private void SelectInGallery(string path)
    {
        var item = _items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item == null) return;
        _syncingGallery = true;
        try
        {
            Gallery.SelectedItems.Clear();
            Gallery.SelectedItem = item;
        }
        finally { _syncingGallery = false; }
        Gallery.ScrollIntoView(item);
        // The pulse waits for Loaded priority so the container scrolled to has been created.
        Dispatcher.BeginInvoke(
            () => SelectionPulse.Play(Gallery.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement),
            DispatcherPriority.Loaded);
    }

    /// <summary>A still image previews in the editor; a folder or clip shows its folder, selecting the
    /// clip in the gallery.</summary>
    private void ShowRow(FolderRowItem row)
    {
        // A video goes down the folder path, so the clip is selected in the gallery instead of
        // being loaded into the editor.
        if (row.IsFile && !IsVideoPath(row.FullPath)) { PreviewRow(row); return; }
        ShowFolder(row.Relative);
        if (row.IsFile) SelectInGallery(row.FullPath);
    }

    /// <summary>Previews a selected file once input settles; quick moves only retarget the pending preview.</summary>
    private void PreviewRow(FolderRowItem row)
    {
        _previewRow = row;
        // A preview that is already posted just picks up the newest row, so fast arrow moves
        // preview only the last row.
        if (_previewQueued) return;
        _previewQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _previewQueued = false;
            if (_previewRow is not { } target) return;
            _previewRow = null;
            // The row is previewed only if it is still the only selection when the post runs.
            if (FolderTree.SelectedItems.Count == 1 && FolderTree.SelectedItem == target)
                PreviewFile(target);
        }, DispatcherPriority.Background);
    }

    /// <summary>Loads a selected file into the editor while keeping focus in the tree.</summary>
    private void PreviewFile(FolderRowItem row)
    {
        if (IsShowing(row.FullPath)) return;
        // The flag is cleared in finally, even when opening throws.
        _keepTreeFocus = true;
        try
        {
            OpenEditorThen(row.FullPath, null, () => PreviewOpened(row), null);
        }
        finally { _keepTreeFocus = false; }
    }

    private void PreviewOpened(FolderRowItem row)
    {
        // When the editor shows this file, the place list is cleared and the folder recorded
        // without refilling the gallery. Otherwise the folder is shown and the status text kept.
        if (IsShowing(row.FullPath))
        {
            _choosingPlace = true;
            Places.SelectedItem = null;
            _choosingPlace = false;
            _shownFolder = row.Relative;
            return;
        }
        var status = StatusText.Text;
        ShowFolder(row.Relative);
        SelectInGallery(row.FullPath);
        StatusText.Text = status;
    }

    /// <summary>Opens a file row in the editor, or focuses the already shown one.</summary>
    private void OpenRow(FolderRowItem row)
    {
        if (IsShowing(row.FullPath)) { Board.Focus(); return; }
        OpenEditor(row.FullPath);
    }

    /// <summary>True while the editor shows this exact file.</summary>
    private bool IsShowing(string path)
    {
        if (Editor.Visibility != Visibility.Visible) return false;
        return _session?.Path is { } shown && SamePath(shown, path);
    }

    private void SetOpen(FolderRowItem row, bool open)
    {
        // The root never collapses. A row without children, or one already in the requested state,
        // changes nothing.
        if (row.IsRoot || !row.HasChildren || row.Open == open) return;
        _state?.SetOpen(row.Relative, open);
        _state?.Save();
        BuildTree();
    }

    #endregion

    /// <summary>A right press selects the item under it before anything shows the menu.</summary>
    private void OnTreeRightPress(object sender, MouseButtonEventArgs e)
    {
        if (_renaming != null) return;
        // A press on blank space targets the root row instead.
        if (RowAt(e.OriginalSource) is not { } row)
        {
            if (_treeRows.FirstOrDefault(r => r.IsRoot) is not { } root) return;
            e.Handled = true;
            _syncingTree = true;
            // An existing multi-selection that already includes the row is kept, so the menu acts
            // on all of it.
            try { if (!FolderTree.SelectedItems.Contains(root)) { FolderTree.SelectedItems.Clear(); FolderTree.SelectedItem = root; } }
            finally { _syncingTree = false; }
            if (FolderTree.ItemContainerGenerator.ContainerFromItem(root) is ListBoxItem target) target.Focus();
            else FolderTree.Focus();
            return;
        }
        e.Handled = true;
        _syncingTree = true;
        try
        {
            if (!FolderTree.SelectedItems.Contains(row))
            {
                FolderTree.SelectedItems.Clear();
                FolderTree.SelectedItem = row;
            }
        }
        finally { _syncingTree = false; }
        if (FolderTree.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem hit) hit.Focus();
        else FolderTree.Focus();    // scrolled out of the row virtualization
    }

    /// <summary>Defers switching the viewer until selection has settled.</summary>
    private void OnTreeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The marquee re-selects every frame; follow the settled set once it ends.
        if (_treePick?.IsActive == true) return;
        TreeSelectionSettled();
    }

    private void TreeSelectionSettled()
    {
        // Selections set in code, or made while a place is being chosen, are ignored.
        if (_syncingTree || _choosingPlace) return;
        // Several selected rows show together as one place.
        if (FolderTree.SelectedItems.Count > 1) { ShowChosenSoon(); return; }
        if (FolderTree.SelectedItems.Count == 1 && FolderTree.SelectedItem is FolderRowItem row)
        {
            _chosenPlace = null;
            ShowRow(row);
        }
    }

    /// <summary>Coalesces a press and its release into one chosen-items view.</summary>
    private void ShowChosenSoon()
    {
        // Only one post is made per burst of changes. Changes before it runs add nothing more.
        if (_chosenQueued) return;
        _chosenQueued = true;
        Dispatcher.BeginInvoke(() => { if (_chosenQueued) ShowChosenNow(); },
            DispatcherPriority.Background);
    }

    private void ShowChosenNow()
    {
        _chosenQueued = false;
        ShowChosenRows();
    }

    /// <summary>Shows the selected files as a place, expanding any selected folder inside it.</summary>
    private void ShowChosenRows()
    {
        var rows = FolderTree.SelectedItems.OfType<FolderRowItem>().ToList();
        // Fewer than two rows is a single selection, which ShowRow handles.
        if (rows.Count < 2) return;
        _openGeneration++;
        var files = rows.Where(r => r.IsFile).Select(r => r.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = rows.Where(r => !r.IsFile).Select(r => r.FullPath).ToList();
        // Files match by exact path. A selected folder matches its files at any depth.
        bool Inside(FileInfo f) =>
            files.Contains(f.FullName) || folders.Any(d => LibraryFiles.Inside(d, f.DirectoryName ?? ""));
        _chosenPlace = new ShotPlace("chosen", $"{rows.Count}개 고름", _files.Count(Inside), Inside);
        _choosingPlace = true;
        Places.SelectedItem = null;
        _choosingPlace = false;
        _shownFolder = null;
        if (Editor.Visibility == Visibility.Visible) CloseEditor();
        _syncingGallery = true;
        try { ShowPlace(null); }
        finally { _syncingGallery = false; }
    }

    /// <summary>Shows one tree folder without deselecting the tree row.</summary>
    private void ShowFolder(string relative)
    {
        _openGeneration++;
        _chosenPlace = null;
        _choosingPlace = true;
        Places.SelectedItem = null;
        _choosingPlace = false;
        // A visible editor counts as a change, so closing it always refills the gallery.
        var changed = !string.Equals(_shownFolder, relative, StringComparison.OrdinalIgnoreCase)
            || Editor.Visibility == Visibility.Visible;
        _shownFolder = relative;
        if (Editor.Visibility == Visibility.Visible) CloseEditor();
        if (!changed) return;
        _syncingGallery = true;
        try { ShowPlace(null); }
        finally { _syncingGallery = false; }
    }

    /// <summary>The view one folder row stands for.</summary>
    private ShotPlace PlaceFor(FolderNode node)
    {
        var deep = node.IsRoot || _view.Deep || node.Count == 0; // 제 파일이 없는 폴더만 늘 아래까지
        var full = node.FullPath;
        // BuildPlaces uses the "dir:" key to keep a place selected across rebuilds.
        return new ShotPlace(
            "dir:" + node.Relative,
            node.IsRoot ? node.Name : node.Relative,
            deep ? node.DeepCount : node.Count,
            deep
                ? (FileInfo f) => LibraryFiles.Inside(full, f.DirectoryName ?? "")
                : f => SameFolder(f.DirectoryName, full));
    }

    private FolderRowItem? RowAt(object source)
    {
        if (source is not DependencyObject d) return null;
        return ItemsControl.ContainerFromElement(FolderTree, d) is ListBoxItem container
            ? container.DataContext as FolderRowItem
            : null;
    }

    private static bool OnChevron(object source)
    {
        // Walks up from the hit element to the row container, looking for an element tagged
        // "chevron".
        for (var d = source as DependencyObject; d is not null and not ListBoxItem; d = VisualTreeHelper.GetParent(d))
            if (d is FrameworkElement { Tag: "chevron" }) return true;
        return false;
    }

    /// <summary>Records a tree press: chevrons toggle, double clicks open or rename, Alt picks, and some
    /// selections wait for the release.</summary>
    private void OnTreeMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Press state from the previous gesture is reset first, so an early return leaves nothing
        // armed.
        _treePress = null;
        _treeDeferSelect = false;
        _treeAltPress = false;
        // Presses inside the rename box belong to the box.
        if (e.OriginalSource is DependencyObject src && FindAncestor<TextBox>(src) != null) return;
        // A press on blank space cancels a pending slow rename and clears the selection, except
        // when it lands on the scroll bar.
        if (RowAt(e.OriginalSource) is not { } row) { CancelSlowRename(); if (e.OriginalSource is DependencyObject bare && FindAncestor<ScrollBar>(bare) == null) ClearTreeSelection(); return; }
        // A plain press on the lone focused selection may arm a slow rename on release.
        _pressOnSelected = Keyboard.Modifiers == ModifierKeys.None && e.ClickCount == 1
            && FolderTree.SelectedItems.Count == 1 && FolderTree.SelectedItem == row
            && FolderTree.IsKeyboardFocusWithin;
        // Only folders below the root toggle from the chevron.
        if (OnChevron(e.OriginalSource) && !row.IsFile && !row.IsRoot)
        {
            e.Handled = true;   // the chevron opens or closes, never selects
            SetOpen(row, !row.Open);
            return;
        }
        // A double click opens a file. On a folder other than the root it starts a rename.
        if (e.ClickCount == 2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            CancelSlowRename();
            if (row.IsFile) OpenRow(row);
            else if (!row.IsRoot) StartRename(row);
            return;
        }
        _treePress = e.GetPosition(FolderTree);
        _treePressed = row;
        if (AltPick.Held(Keyboard.Modifiers))
        {
            CancelSlowRename();
            _treeAltPress = !row.IsRoot;
            _treeAltRange = AltPick.Range(Keyboard.Modifiers);
            // The root cannot be Alt-picked, so no press is kept for it.
            if (row.IsRoot) _treePress = null;
            e.Handled = true;
            FolderTree.Focus();
            AltKey.Mask();
            return;
        }
        // While the editor is open, an unselected file or one of several selected rows selects on release.
        var editing = Editor.Visibility == Visibility.Visible && row.IsFile
            && !FolderTree.SelectedItems.Contains(row);
        // Handling the press stops the list box from selecting on press; OnTreeMouseUp selects the
        // row instead.
        if (Keyboard.Modifiers == ModifierKeys.None && (editing
            || (FolderTree.SelectedItems.Count > 1 && FolderTree.SelectedItems.Contains(row))))
        {
            _treeDeferSelect = true;
            e.Handled = true;
            FolderTree.Focus();
        }
    }

    /// <summary>Finishes a tree press: applies an Alt pick, arms a slow rename, applies a deferred
    /// selection and opens or shows the pressed row.</summary>
    private void OnTreeMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The Alt pick is applied on release, using the range mode read at press.
        if (_treeAltPress && _treePress is { } altOrigin)
        {
            if (_treePressed is { } altRow)
            {
                _treeAltPress = false;
                _treePress = null;
                _treePressed = null;
                _syncingTree = true;
                try
                {
                    AltPick.Apply(FolderTree, altRow, _treeAltRange, r => r is FolderRowItem f && !f.IsRoot);
                }
                finally { _syncingTree = false; }
                if (FolderTree.ItemContainerGenerator.ContainerFromItem(altRow) is ListBoxItem target) target.Focus();
                return;
            }
        }
        _treeAltPress = false;
        var click = _treePress != null && Keyboard.Modifiers == ModifierKeys.None;
        // A slow rename is armed only for rows this click will not expand. A closed folder with
        // children opens instead.
        if (click && _pressOnSelected && _treePressed is { } again && !again.IsRoot
            && (!again.HasChildren || again.Open || again.IsFile))
            ArmSlowRename(again);
        _pressOnSelected = false;
        // The selection deferred at press is applied now.
        if (_treeDeferSelect && _treePressed is { } row)
        {
            FolderTree.SelectedItems.Clear();
            FolderTree.SelectedItem = row;
        }
        // A plain click on a closed folder with children both shows it and opens it.
        if (click && _treePressed is { } expand && !expand.IsRoot && expand.HasChildren && !expand.Open)
        {
            ShowFolder(expand.Relative);
            SetOpen(expand, true);
        }
        else if (click && _treePressed is { } single && FolderTree.SelectedItems.Count == 1
            && FolderTree.SelectedItem == single)
        {
            ShowRow(single);
        }
        _treeDeferSelect = false;
        _treePress = null;
        _treePressed = null;
    }

    /// <summary>Handles keys while the tree has focus; unhandled keys fall through to the window.</summary>
    private bool TreeKeyDown(KeyEventArgs e)
    {
        // Keys typed into the rename box are left to the box.
        if (Keyboard.FocusedElement is TextBox) return false;
        var row = (Keyboard.FocusedElement as ListBoxItem)?.DataContext as FolderRowItem
            ?? FolderTree.SelectedItem as FolderRowItem;
        var plain = Keyboard.Modifiers == ModifierKeys.None;
        // In grid mode the arrows move between cells first; a step off the flow goes on to the folder keys.
        var gridKey = plain && row != null && FolderRowItem.Look.Mode == ShotViewMode.Grid
            && e.Key is Key.Left or Key.Right or Key.Up or Key.Down;
        // In grid mode an arrow that moves within the flow is consumed here. One that does not
        // goes on to the folder keys.
        if (gridKey && TreeFlowStep(row!, e.Key)) return true;
        // The first matching guard wins. Enter on a file therefore opens it before the general
        // Enter case, and Left on a file goes to its folder row before the collapse and parent
        // cases.
        switch (e.Key)
        {
            case Key.Delete when plain: DeleteSelected(); return true;
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control: CopyTreeFiles(false); return true;
            case Key.X when Keyboard.Modifiers == ModifierKeys.Control: CopyTreeFiles(true); return true;
            case Key.Z when Keyboard.Modifiers == ModifierKeys.Control: UndoFileOp(); return true;
            case Key.F5 when plain: RefreshAll(); return true;
            case Key.Back when plain: GoUp(); return true;
            case Key.Right when plain && row is { HasChildren: true, Open: true, IsFile: false }:
                return GoFirstChild(row);
            case Key.Right when plain && row is { HasChildren: true, Open: false, IsRoot: false }:
                SetOpen(row, true);
                return true;
            case Key.F2 when plain && row != null: StartRename(row); return true;
            case Key.V when Keyboard.Modifiers == ModifierKeys.Control: PasteInto(CurrentFolderNode()?.FullPath ?? SaveFolder); return true;
            case Key.N when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift): NewFolder(CurrentFolderNode()); return true;
            case Key.Enter when plain && row is { IsFile: true }: OpenRow(row); return true;
            case Key.Left when plain && row is { IsFile: true } file && RowOf(file.Relative) is { } folder: // the file's folder row
                FolderTree.SelectedItem = folder;
                FolderTree.ScrollIntoView(folder);
                (FolderTree.ItemContainerGenerator.ContainerFromItem(folder) as ListBoxItem)?.Focus();
                return true;
            case Key.Enter when plain && row != null:
                ShowFolder(row.Relative);
                if (row.HasChildren && !row.IsRoot) SetOpen(row, !row.Open);
                return true;
            case Key.Left when plain && row is { Open: true, IsRoot: false }:
                SetOpen(row, false);
                return true;
            case Key.Left when plain && row is { IsRoot: false }:
                if (RowOf(LibraryState.ParentOf(row.Relative)) is { } parent)
                {
                    FolderTree.SelectedItem = parent;
                    FolderTree.ScrollIntoView(parent);
                    (FolderTree.ItemContainerGenerator.ContainerFromItem(parent) as ListBoxItem)?.Focus();
                    return true;
                }
                // With no parent row, the key is left to the window.
                break;
        }
        return false;
    }

    /// <summary>Moves a focused grid cell one place in a direction, crossing rows and columns, and moves
    /// focus and selection to the row that lands there. Off the edge of the flow the key falls through
    /// to the folder keys.</summary>
    private bool TreeFlowStep(FolderRowItem row, Key key)
    {
        if (VisualFind.Child<TreeFlowPanel>(FolderTree) is not { } flow) return false;
        var index = _treeRows.IndexOf(row);
        var vertical = key is Key.Up or Key.Down;
        var next = flow.Layout.Step(index,
            key == Key.Left ? -1 : key == Key.Right ? 1 : 0,
            key == Key.Up ? -1 : key == Key.Down ? 1 : 0);
        // An index outside the rows, including -1 for a row not in the list, passes the key on.
        if (next < 0 || next >= _treeRows.Count) return false;
        // Staying in place swallows an up or down step; a left or right one goes on to the folder keys.
        if (next == index) return vertical;
        var target = _treeRows[next];
        FolderTree.SelectedItems.Clear();
        FolderTree.SelectedItem = target;
        FolderTree.ScrollIntoView(target);
        // UpdateLayout creates the container scrolled to, so it can take focus right away.
        FolderTree.UpdateLayout();
        (FolderTree.ItemContainerGenerator.ContainerFromItem(target) as ListBoxItem)?.Focus();
        return true;
    }

    /// <summary>The folder row a new entry belongs under: the selected row's folder else the viewed one.</summary>
    private FolderNode? CurrentFolderNode()
    {
        if (_scan is not { } scan) return null;
        // The folder of a single selected row wins. File rows resolve through their folder's
        // relative path.
        if (FolderTree.SelectedItems.Count == 1 && FolderTree.SelectedItem is FolderRowItem row
            && scan.Find(row.Relative) is { } hit) return hit;
        return _shownFolder is { } shown ? scan.Find(shown) ?? scan.Tree : scan.Tree;
    }

    private void OnNewFolderClick(object sender, RoutedEventArgs e) => NewFolder(CurrentFolderNode());

    private void NewFolder(FolderNode? parent)
    {
        try
        {
            var base_ = parent?.FullPath ?? SaveFolder;
            // The save folder may not exist yet, so it is created before the new folder inside it.
            Directory.CreateDirectory(base_);
            var path = LibraryFiles.MakeFolder(base_, "새 폴더");
            RecordCreated("새 폴더", [path]);
            // The parent is opened so the new folder's row is visible.
            if (parent is { IsRoot: false }) _state?.SetOpen(parent.Relative, true);
            _renameNext = _state?.RelativeOf(path);
            Reload();
            // Unless the scan runs inline, Reload returns at its await before rebuilding the tree,
            // so the tree is rebuilt here at once while _renameNext is set.
            if (_renameNext != null) BuildTree();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StatusText.Text = "폴더를 만들지 못했습니다 · " + FileErrors.Describe(ex);
        }
    }
}
