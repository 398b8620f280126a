using EVRARO.Shot;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace EVRARO;

public partial class ShotWindow : Window {
	/// <summary>
	/// Row is the row that shows the mark, and Dir is the folder that receives the items. Anchor
	/// names the neighbour for Above/Below, and is empty for Into.
	/// </summary>
	private sealed record TreeDrop(FolderRowItem Row, DropKind Kind, FolderNode Dir, string Anchor);
	private enum DropKind { Into, Above, Below }

	void OnTreeMouseMove(object sender, MouseEventArgs e) {
		// A drag starts only once the pointer leaves the system minimum distance on either axis,
		// with the left button held and no rename open.
		if (_treePress is not { } origin || e.LeftButton != MouseButtonState.Pressed || _renaming != null) return;
		var at = e.GetPosition(FolderTree);
		if (Math.Abs(at.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
			&& Math.Abs(at.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
		// Press state is cleared so the later button release does not act as a click or selection.
		_treePress = null;
		_treeDeferSelect = false;
		_treeAltPress = false;
		var rows = FolderTree.SelectedItems.OfType<FolderRowItem>().Where(r => !r.IsRoot).ToList();
		// A pressed row outside the selection is dragged alone.
		if (_treePressed is { IsRoot: false } pressed && !rows.Contains(pressed)) rows = [pressed];
		_treePressed = null;
		if (rows.Count == 0) return;
		var paths = rows.Select(r => r.FullPath).ToArray();
		ShowTabBand(true); // 끌다 두는 위치가 다른 벤치일 수 있다 — 표시창으로 가려져도 새 벤치로 보낼 줄을 펼쳐 둔다
		try {
			FileDrag.Start(FolderTree, FileDrag.Data(paths, data => data.SetData(PathsFormat, paths)));
		} finally {
			// Runs even when starting the drag throws, so no drop mark or open tab band is left
			// behind.
			ClearTreeDrop();
			ShowTabBand(false);
		}
	}
	TreeDrop? DropTarget(DragEventArgs e) {
		var row = RowAt(e.OriginalSource);
		var root = _treeRows.FirstOrDefault(r => r.IsRoot);
		// Empty space and the root row both mean "into the root". With no root row there is no
		// target.
		if (row is null || row.IsRoot) return root is null ? null : new TreeDrop(root, DropKind.Into, root.Node, "");
		if (!TreeLook.KeepsHandOrder) {
			// 직접 놓는 순서만이 제 묶음을 두는 자리를 고를 수 있는 축이다 — 그 밖에서는
			// 파일 위에 놓아도 폴더로 간주해서 담는다.
			if (!row.IsFile) return new TreeDrop(row, DropKind.Into, row.Node, "");
			// A file resolves to its own folder's row. Failing that it uses the root, and failing
			// that the file row itself.
			var home = RowOf(row.Node.Relative) ?? root ?? row;
			return new TreeDrop(home, DropKind.Into, row.Node, "");
		}
		if (FolderTree.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement container) return null;
		var y = e.GetPosition(container).Y;
		// A file row splits in halves and never takes Into. A folder row's top and bottom 30% mean
		// above and below, and the middle 40% means into. On a 40 px folder row, y < 12 is above,
		// y > 28 is below, and the rest is into.
		var edge = row.IsFile ? container.ActualHeight / 2 : container.ActualHeight * 0.3;
		var before = y < edge;
		var after = y > container.ActualHeight - edge;
		// In a flowing layout files sit side by side, so the split runs across instead.
		if (row.IsFile && FolderRowItem.Look.Flows) {
			// A follower cell spans the full width; otherwise the indent is left out. With a width
			// of 120 and an indent of 20, the cell is 100 wide and the split falls at x = 70.
			var cellWidth = TreeFlowPanel.GetFollower(container) ? container.ActualWidth : container.ActualWidth - row.Indent.Left;
			before = e.GetPosition(container).X < container.ActualWidth - cellWidth / 2;
			after = !before;
		}
		if (!row.IsFile && !before && !after) return new TreeDrop(row, DropKind.Into, row.Node, "");
		// A file row's node is the folder holding it, and a folder row uses its parent. The root
		// has no parent, so no drop goes beside it.
		var parent = row.IsFile ? row.Node : row.Node.Parent;
		return parent is null ? null : new TreeDrop(row, before ? DropKind.Above : DropKind.Below, parent, row.File?.Name ?? row.Node.Name);
	}
	void OnTreeDragOver(object sender, DragEventArgs e) {
		e.Handled = true;
		var paths = e.Data.GetData(PathsFormat) as string[];
		// Outside files and web pages dragged out of a browser are taken too, told apart by the
		// app's own path list being absent.
		var web = paths is null && (e.Data.GetDataPresent(DataFormats.FileDrop) || WebDrop.From(e.Data) is not null);
		if (paths is null && !web) {
			e.Effects = DragDropEffects.None;
			ClearTreeDrop();
			return;
		}
		var target = DropTarget(e);
		// Auto-scroll still runs on a refused target, so the drag can reach other rows.
		if (target is null || (paths is not null && IntoItself(paths, target.Dir))) {
			e.Effects = DragDropEffects.None; // 자기 안으로는 옮길 수 없다
			ClearTreeDrop();
			AutoScrollTree(e);
			return;
		}
		e.Effects = paths is not null ? FileDrag.Inside(e) : e.Data.GetDataPresent(DataFormats.FileDrop) ? FileDrag.FromOutside(e) : DragDropEffects.Copy;
		HoverOpen(target.Kind == DropKind.Into ? target.Row : null);
		MarkDrop(target.Row, target.Kind switch { DropKind.Above => "Above", DropKind.Below => "Below", _ => "Into" });
		AutoScrollTree(e);
	}
	/// Scrolls the tree while a drag sits within the title strip's height of its top or
	/// bottom edge.
	void AutoScrollTree(DragEventArgs e) {
		if (VisualFind.Child<ScrollViewer>(FolderTree) is not { } scroll) return;
		var y = e.GetPosition(FolderTree).Y;
		if (y < FloatTitleHeight) scroll.LineUp();
		else if (y > FolderTree.ActualHeight - FloatTitleHeight) scroll.LineDown();
	}

	/// <summary>
	/// Only directories can contain the target, so plain files never count as moving into
	/// themselves.
	/// </summary>
	static bool IntoItself(IEnumerable<string> paths, FolderNode folder) =>
		paths.Any(p => Directory.Exists(p) && LibraryFiles.Inside(p, folder.FullPath));
	void MarkDrop(FolderRowItem row, string kind) {
		// The previous row's mark is cleared before the new row is marked, so only one row shows a
		// mark.
		if (!ReferenceEquals(_dropRow, row) && _dropRow is not null) _dropRow.Drop = "";
		_dropRow = row;
		row.Drop = kind;
	}
	void ClearTreeDrop() { if (_dropRow is { } row) row.Drop = ""; _dropRow = null; _hoverRow = null; }
	void OnTreeDrop(object sender, DragEventArgs e) {
		e.Handled = true;
		var paths = e.Data.GetData(PathsFormat) as string[];
		var files = paths is null ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
		var target = DropTarget(e);
		// The mark is cleared only after the target is read, because both depend on the same drop
		// position.
		ClearTreeDrop();
		if (target is not { } to || _state is not { } state) return;
		// Files dragged in from outside are copied in, or moved when the drag asks to move them,
		// and land beside the row they were dropped above or below.
		if (files is { Length: > 0 } transferred) {
			var copied = (string[])transferred.Clone();
			var move = FileDrag.FromOutside(e) == DragDropEffects.Move;
			// Deferred, so the drop handler returns before any copying starts.
			Dispatcher.BeginInvoke(() => CopyIn(copied, to.Dir.FullPath, to.Kind == DropKind.Into ? null : (to.Dir, to.Anchor, to.Kind == DropKind.Below), move));
			return;
		}
		// A web page dragged out of a browser is received into the destination folder.
		if (paths is null && WebDrop.From(e.Data) is { } drag) {
			ReceiveWeb(drag, to.Dir.FullPath, to.Kind == DropKind.Into ? null : (to.Dir, to.Anchor, to.Kind == DropKind.Below));
			return;
		}
		if (paths is null || paths.Length == 0) return;
		// Ctrl copies the app's own items instead of moving them.
		if ((e.KeyStates & DragDropKeyStates.ControlKey) != 0) {
			Dispatcher.BeginInvoke(() => CopyIn(paths, to.Dir.FullPath, to.Kind == DropKind.Into ? null : (to.Dir, to.Anchor, to.Kind == DropKind.Below), false));
			return;
		}
		if (IntoItself(paths, target.Dir)) { StatusText.Text = "폴더를 자기 안으로 옮길 수는 없습니다"; return; }
		// 끌어놓기가 순서도 함께 정한다 — 올려/내려 놓으면 놓은 자리가 줄의 새 위치가 된다.
		var placed = false;
		if (to.Kind != DropKind.Into) {
			// Places items already in the target folder, which is a reorder, and items whose name
			// is free there. Clashing incoming names are left to the move's clash question.
			var names = paths
				.Where(p => SamePath(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(p)) ?? "", target.Dir.FullPath) || (!File.Exists(Path.Combine(target.Dir.FullPath, Path.GetFileName(Path.TrimEndingDirectorySeparator(p)))) && !Directory.Exists(Path.Combine(target.Dir.FullPath, Path.GetFileName(Path.TrimEndingDirectorySeparator(p))))))
				.Select(p => Path.GetFileName(Path.TrimEndingDirectorySeparator(p))).ToList();
			var anchor = target.Anchor;
			// Dropping items beside one of themselves changes no order.
			if (names.Count > 0 && !names.Contains(anchor, StringComparer.OrdinalIgnoreCase)) {
				var current = TreeFiles().TryGetValue(target.Dir.FullPath, out var cur) ? cur : [];
				FolderRows.Place(target.Dir, state, names, anchor, to.Kind == DropKind.Below, current);
				// The order is saved before the move, and placed lets the status report a pure
				// reorder.
				state.Save();
				placed = true;
			}
		}
		Dispatcher.BeginInvoke(() => MoveInto(paths, target.Dir, placed));
	}
	async void MoveInto(string[] paths, FolderNode folder, bool placed = false) {
		ShotBoards.WaitAll();
		// Name clashes are asked about once for the whole batch.
		var clash = AskClash(paths, folder.FullPath, out var replaced, out var problem);
		// Skip drops the clashing paths, so total counts only what will be moved.
		if (clash == ClashChoice.Skip) paths = WithoutClashes(paths, folder.FullPath);
		var total = paths.Length;
		var progress = UiProgress(n => StatusText.Text = $"옮기는 중 · {n}/{total}");
		var work = StartWork();
		List<LibraryFiles.Outcome> done;
		try {
			done = await OffUi(() => LibraryFiles.MoveInto(paths, folder.FullPath, clash == ClashChoice.KeepBoth, progress, work.Token));
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
			EndWork(work); StatusText.Text = "옮기지 못했습니다 · " + FileErrors.Describe(ex); return;
		}
		var cancelled = EndWork(work);
		// Only outcomes that reached a destination are recorded for undo.
		var moves = done.Where(r => r.To is not null).Select(r => (r.From, To: r.To!)).ToList();
		Moved(moves); RecordMoves("옮기기", moves, replaced);
		// 받는 폴더를 펼쳐 두어, 다른 곳에서 건너온 항목이 닫힌 목록에 가려지지 않게 한다.
		if (!folder.IsRoot) _state?.SetOpen(folder.Relative, true);
		_state?.Save();
		var moved = done.Count(r => r.To is not null);
		var failed = done.Where(r => r.Error is not null).ToList();
		// With nothing moved, the tree is only rebuilt to show a changed order.
		if (moved > 0) Reload(); else BuildTree();
		var where = folder.IsRoot ? "맨 위" : folder.Name;
		StatusText.Text = failed.Count > 0
			? $"{moved}건 옮김 · {failed.Count}건 실패 — {failed[0].Error}"
			: moved > 0
				? $"{moved}건을 {where} 폴더로 옮겼습니다" + (cancelled ? " · 그만뒀습니다(Ctrl+Z 로 되돌리기)" : "")
				: placed ? "순서를 바꿨습니다" : $"이미 {where} 폴더에 있습니다";
		if (problem is not null) StatusText.Text += " · " + problem;
	}

	/// A shape's own name, if it has one. Elements written before names existed have Extra
	/// null or without the key, and read as "no custom name".
	internal static string? CustomLayerName(ShotElement e) {
		// Only a non-empty JSON string counts as a name. Any other value kind reads as no name.
		if (e.Extra is { } extra
			&& extra.TryGetValue(LayerNameKey, out var name)
			&& name.ValueKind == System.Text.Json.JsonValueKind.String
			&& name.GetString() is { Length: > 0 } s) return s;
		return null;
	}

	/// The element with its name set or cleared. A blank or whitespace name clears it, which
	/// puts the element back on its default — so clearing a rename and never typing one at
	/// all land on the same bytes. The same element comes out when the name would not change,
	/// so the scene does not look touched.
	internal static ShotElement WithLayerName(ShotElement e, string? name) {
		name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
		// A blank name on an unnamed element returns that same element.
		if (name == CustomLayerName(e)) return e;
		// Works on a copy, so the incoming element's Extra is never changed.
		var extra = e.Extra is null ? [] : new Dictionary<string, System.Text.Json.JsonElement>(e.Extra);
		if (name is null) extra.Remove(LayerNameKey);
		else extra[LayerNameKey] = System.Text.Json.JsonSerializer.SerializeToElement(name);
		// An emptied Extra goes back to null, matching an element that never had one.
		return e with { Extra = extra.Count == 0 ? null : extra };
	}

	/// Names a layer, or clears its name back to the default. The name lands on every member
	/// of the layer's row, in a single undo step.
	internal void RenameLayer(string id, string name) {
		if (_session is not { } s || s.Scene.Find(id) is not { } element) return;
		var row = LayerRows(s.Scene).FirstOrDefault(r => r.Members.Any(m => m.Id == id));
		// When no row holds the element, the default row has null Members and only the element
		// itself is renamed.
		var members = row.Members ?? [element];
		// Typing the default name stores no name, so the layer keeps following its number.
		var keep = name?.Trim() == DefaultLayerName(row.Head ?? element, LayerNumbers(s.Scene))
			? null : name;
		// Only the members that would come out different are written (WithLayerName returns
		// the same element when the name would not change), so an unchanged member is not
		// marked as edited.
		var named = members.Select(m => WithLayerName(m, keep)).Where((m, i) => !ReferenceEquals(m, members[i])).Select(m => m.Touched()).ToList();
		// One Do call keeps the whole rename as a single undo step.
		if (named.Count > 0) s.Do(scene => ShotEdits.Replace(scene, named));
	}

	/// Opens the inline box over a layer's name. Only an element outside any container has a
	/// layer row of its own to rename.
	private void BeginLayerRename(string id) {
		if (_session is not { } s || s.Scene.Find(id) is not { ContainerId: null } element) return;
		var row = LayerRows(s.Scene).FirstOrDefault(r => r.Members.Any(m => m.Id == id));
		if (row.Head is null) return;
		// The layer's whole row is selected, unless an area is being drawn.
		var group = RowMembers(s.Scene, [id]);
		if (_editor is not { HasArea: true } && !s.Selection.SetEquals(group)) s.Select(group);
		_layerRenamingId = row.Head.Id;
		_layerRenameText = RowName(row.Head, row.Members, LayerNumbers(s.Scene));
		_layerRenameFresh = true;
		BuildLayersNow();
	}

	/// The rename box itself. It keeps a draft of its own, so Escape can drop it.
	private TextBox RenameBox() {
		var box = new TextBox {
			Text = _layerRenameText,
			FontSize = 11,
			Padding = new Thickness(3, 0, 3, 0),
			Margin = new Thickness(4, 2, 2, 2),
			VerticalContentAlignment = VerticalAlignment.Center,
			Background = Frozen(Color.FromRgb(17, 17, 17)),
			Foreground = Frozen(Color.FromRgb(240, 240, 240)),
			CaretBrush = Frozen(Color.FromRgb(240, 240, 240)),
			BorderBrush = DropLine,
			BorderThickness = new Thickness(1),
		};
		System.Windows.Automation.AutomationProperties.SetName(box, "레이어 이름");
		// The draft follows every keystroke, so EndLayerRename reads it even after the box is
		// gone.
		box.TextChanged += (_, _) => _layerRenameText = box.Text;
		box.SelectionChanged += (_, _) => {
			// The selection is recorded only while the box has focus, so the rebuild's own
			// selection changes are ignored.
			if (box.IsKeyboardFocused) {_layerRenameStart = box.SelectionStart; _layerRenameLength = box.SelectionLength;}
		};
		box.PreviewKeyDown += (_, e) => {
			if (e.Key == Key.Escape) {e.Handled = true; EndLayerRename(keep: false, toBoard: true);}
			else if (e.Key == Key.Enter) {e.Handled = true; EndLayerRename(keep: true, toBoard: true);}
		};
		// Clicking away from the box keeps the name.
		box.LostKeyboardFocus += (_, _) => {
			// EndLayerRename clears _layerRenameBox first. Focus lost during its rebuild therefore
			// finds no match and does not end the rename a second time.
			if (ReferenceEquals(box, _layerRenameBox)) EndLayerRename(keep: true, toBoard: false);
		};
		// The box is brought into view as soon as it appears.
		box.Loaded += (_, _) => box.BringIntoView();
		_layerRenameBox = box;
		return box;
	}

	/// Ends the rename box, keeping or dropping the draft. The panel is rebuilt before focus
	/// moves to the canvas.
	private void EndLayerRename(bool keep, bool toBoard) {
		var id = _layerRenamingId;
		if (id is null) return;
		var draft = _layerRenameText;
		// Cleared before renaming and rebuilding, so a re-entrant call returns at the null check.
		_layerRenamingId = null;
		_layerRenameBox = null;
		if (keep) RenameLayer(id, draft);
		BuildLayersNow();
		if (toBoard) Board.Focus();
	}

	/// The one layer row the selection falls in, or null when it falls in none or several.
	private static string? OnlyLayer(ShotSession s) {
		if (s.Selection.IsEmpty) return null;
		var rows = LayerRows(s.Scene).Where(r => r.Members.Any(m => s.Selection.Contains(m.Id))).ToList();
		return rows.Count == 1 ? rows[0].Head.Id : null;
	}

	/// The keys the layers panel answers to: F2 opens the selected layer's name box, Ctrl+E
	/// merges it into the one below (or merges the selected layers), Ctrl+Shift+N makes a new
	/// one. Whatever no layer is selected for is left alone. Returns true when a layer key was
	/// taken, so a text box still gets its own keys.
	private bool LayerKey(KeyEventArgs e) {
		if (_session is not { } s) return false;
		// Keys are left alone while typing, in any text box, and while the colour popup is open.
		if (_editor?.IsTyping is true || Keyboard.FocusedElement is TextBoxBase || ColorPopup.IsOpen) return false;
		var plain = Keyboard.Modifiers == ModifierKeys.None;
		var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
		var ctrlShift = Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
		if (plain && e.Key == Key.F2 && OnlyLayer(s) is { } id) {
			// Opens the inspector first so the rename box has a panel to appear in.
			if (!_inspectorOpen) OnInspectorToggleClick(this, new());
			BeginLayerRename(id);
			return true;
		}
		// Merging into the layer below is tried before merging the selected layers.
		if (ctrl && e.Key == Key.E && MergeDownPair(s) is not null) {
			MergeDown(); return true;
		}
		if (ctrl && e.Key == Key.E && SelectedMergeable(s) is not null) {
			MergeSelected(); return true;
		}
		if (ctrlShift && e.Key == Key.N && _editor is {} edit) {
			edit.NewLayer(); return true;
		}
		return false;
	}
}
