using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow
{
    /// A layers-grip drag — the panel's height follows the pointer within its bounds.
    private void OnLayersGripDrag(object sender, DragDeltaEventArgs e)
    {
        // The grip sits above the panel, so dragging up (a negative change) grows it.
        _layersWanted = Math.Clamp(LayersRow.ActualHeight - e.VerticalChange, LayersMinHeight, LayersMost);
        LayersRow.Height = new(_layersWanted);
    }

    /// End of a grip drag — remember the sizes, so they come back next session as well.
    private void OnInspectorGripDone(object? sender, DragCompletedEventArgs e)
    {
        try
        {
            // The inspector width is stored only while the inspector is open. File errors are
            // swallowed so a failed save doesn't interrupt the drag.
            if (_inspectorOpen) ShotHost.Shot.SetShotInspectorWidth(_inspectorWanted);
            ShotHost.Shot.SetShotLayersHeight(_layersWanted);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
    }

    public bool InspectorOpen => _inspectorOpen;

    /// The Inspector's shortcut. Left alone while typing text, so text editing keeps it.
    private bool InspectorKey(KeyEventArgs e)
    {
        // The key is left alone in a text tab or while typing text.
        if (Editor.Visibility != Visibility.Visible || ShortcutKey.IsTextTab(e) || (_editor?.IsTyping ?? false))
            return false;
        ShortcutKey key = default;
        if (!ShortcutKey.TryParse(ShotHost.Common.ShortcutFor("inspector.panel"), out key) || !key.Matches(e))
            return false;
        OnInspectorToggleClick(this, e);
        return true;
    }

    // --- Layers panel ---

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// "Layer 1" style numbers — the engine's, for graying out empty layers.
    internal static string LayerName(ShotElement e, IReadOnlyDictionary<string, int> numbers)
        => CustomLayerName(e) ?? DefaultLayerName(e, numbers);

    /// A row takes the first member's own name — so a group's name stays when another
    /// member is up front.
    internal static string RowName(ShotElement head, IReadOnlyList<ShotElement> members, IReadOnlyDictionary<string, int> numbers)
        => members.Select(CustomLayerName).FirstOrDefault(n => n is not null) ?? DefaultLayerName(head, numbers);

    internal static string DefaultLayerName(ShotElement e, IReadOnlyDictionary<string, int> numbers)
    {
        // An unnumbered text element is named by its trimmed text, cut to 24 characters plus "…",
        // with line breaks turned into spaces. "Hi\nthere" reads "Hi there".
        if (!numbers.ContainsKey(e.Id) && e.Kind == ShotKind.Text && e.Text.Trim() is [_, ..] text)
            return text.Length > 24 ? text[..24].ReplaceLineEndings(" ") + "…" : text.ReplaceLineEndings(" ");
        // A layer with no number reads "Layer 0".
        return $"Layer {numbers.GetValueOrDefault(e.Id)}";
    }

    /// Numbers follow the creation count (e1, e2, …). A lone text box with text is
    /// named by its text, so it takes no number.
    internal static Dictionary<string, int> LayerNumbers(ShotScene scene)
    {
        var numbers = new Dictionary<string, int>();
        // Lone text rows with text are left out. The rest are numbered from 1 by the number in
        // their name, so e1 comes before e3. OrderBy is stable, so names without a number keep
        // their reversed order at the end.
        foreach (var row in LayerRows(scene).AsEnumerable().Reverse().Where(r => r.Members.Count != 1 || r.Head.Kind != ShotKind.Text || r.Head.Text.Trim().Length == 0)
            .OrderBy(r => CreationOrder(r.Name)))
            numbers[row.Head.Id] = numbers.Count + 1;
        return numbers;
    }

    /// <summary>
    /// "e12" gives 12. Any other name sorts last with int.MaxValue.
    /// </summary>
    private static int CreationOrder(string id)
        => id.StartsWith('e') && int.TryParse(id.AsSpan(1), out var n) ? n : int.MaxValue;

    /// One entry per stored layer name, in paint order: the head is what a row names and
    /// takes clicks for, the list keeps the whole group in paint order for gray-out.
    internal static List<(string Name, ShotElement Head, List<ShotElement> Members)> LayerRows(ShotScene scene)
        => ShotLayers.List(scene).Select(l => (l.Name,
            l.Members.FirstOrDefault(m => m.Id == l.Name) ?? l.Members[0], l.Members)).ToList();

    private static HashSet<string> RowMembers(ShotScene scene, IEnumerable<string> ids)
        => ShotLayers.Expand(scene, ids);

    /// Rebuilds the panel from the session: group rows, layer rows, the new-layer slot
    /// and the base row.
    private void BuildLayersNow()
    {
        // This is cleared so only a rename box made during this rebuild gets focus below.
        _layerRenameBox = null;
        LayersBody.Children.Clear();
        var rows = 0;
        if (_session is { } captured)
        {
            var layerRows = LayerRows(captured.Scene);
            BeginLayerThumbs(captured.Scene);
            var chosen = PickedLayers(captured);
            // With nothing selected and no area open, the active layers are what's lit
            var lit = captured.Selection.IsEmpty && _editor is not { HasArea: true }
                && captured.ActiveLayers is { Count: > 0 } active ? active : chosen;
            var numbers = LayerNumbers(captured.Scene);
            var keys = ShotLayers.Keys(captured.Scene);
            var parts = captured.Scene.Elements.ToLookup(e => keys[e.Id]);
            var chunks = new Dictionary<string, (int Number, List<string> Ids)>();
            // Outer groups are numbered in the order they first appear, and each collects its
            // rows' head ids.
            foreach (var row in layerRows)
                if (OuterGroup(row.Head) is { } outer)
                    (chunks.TryGetValue(outer, out var c) ? c : chunks[outer] = (chunks.Count + 1, [])).Ids.Add(row.Head.Id);
            var creating = captured.NewLayer;
            // The slot goes above the row named by NewLayer.Above. With no such row, or no Above,
            // it goes first.
            var holder = creating?.Above is { } under ? layerRows.FindIndex(r => r.Name == under) : 0;
            if (creating is not null && holder < 0) holder = 0;
            for (var i = 0; i < layerRows.Count; i++)
            {
                // The slot for the next drawn element sits above the layer it lands over
                if (creating is not null && i == holder)
                {
                    // The slot takes the number after every numbered layer.
                    LayersBody.Children.Add(NewLayerRow(numbers.Count + 1));
                    rows++;
                }
                var o = OuterGroup(layerRows[i].Head);
                // A group's row is added once, ahead of the first row of each consecutive run in
                // that group.
                if (o is not null
                    && (i == 0 || OuterGroup(layerRows[i - 1].Head) != o))
                    LayersBody.Children.Add(GroupRow(chunks[o].Number, chunks[o].Ids, chunks[o].Ids.All(chosen.Contains)));
                var members = parts[layerRows[i].Name].ToList();
                LayersBody.Children.Add(LayerRow(layerRows[i].Head, layerRows[i].Members, members,
                    creating is null && layerRows[i].Members.Any(m => lit.Contains(m.Id)), numbers, o is not null));
                rows++;
            }
            // With no layers yet, the slot is the only row
            if (creating is not null && layerRows.Count == 0)
            {
                LayersBody.Children.Add(NewLayerRow(1));
                rows++;
            }

            // The base row appears only for non-board scenes whose base image exists and isn't
            // cleared. It is lit when the editor's current layers are an empty set, not when they
            // are null.
            if (captured.Scene.BaseWidth > 0 && !captured.Scene.IsBoard && !captured.Scene.BaseCleared)
            {
                LayersBody.Children.Add(BaseRow(_editor?.CurrentLayers is { Count: 0 }));
                rows++;
            }
        }
        LayersTitle.Text = $"LAYERS · {rows}";
        var picked = _session?.Selection.Count ?? 0;
        // Grouping and deleting follow the session's selection count, not the editor's current
        // layers.
        LayerGroupButton.IsEnabled = picked >= 2;
        LayerNewButton.IsEnabled = _session is not null;
        LayerDeleteButton.IsEnabled = picked >= 1;

        if (_layerRenameBox is { } box)
        {
            // These are copied before posting, since the fields may change before the callback
            // runs.
            var (start, length, fresh) = (_layerRenameStart, _layerRenameLength, _layerRenameFresh);
            // Focused once the rebuilt rows are in place
            Dispatcher.BeginInvoke(() =>
            {
                // Superseded — the rebuild that made this box isn't the panel's anymore
                if (!ReferenceEquals(box, _layerRenameBox) || box.IsKeyboardFocused) return;
                box.Focus();
                if (fresh) { box.SelectAll(); _layerRenameFresh = false; }
                else box.Select(Math.Min(start, box.Text.Length), Math.Min(length, box.Text.Length - Math.Min(start, box.Text.Length)));
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// The head ids of the rows that hold any picked layer.
    private List<string> PickedRows(ShotSession s)
    {
        var picked = PickedLayers(s);
        return LayerRows(s.Scene).Where(r => r.Members.Any(m => picked.Contains(m.Id))).Select(r => r.Head.Id).ToList();
    }

    /// What the panel's rows pick from — the editor's current layers if it has them,
    /// else the document's selection.
    private IReadOnlySet<string> PickedLayers(ShotSession s) => _editor?.CurrentLayers ?? s.Selection;

    /// Picking a layer row — within the open mode while it has an area, else the
    /// document's own selection.
    private void PickLayers(ShotSession s, IEnumerable<string> ids)
    {
        // The picked ids are widened to whole rows before picking.
        ids = RowMembers(s.Scene, ids);
        if (_editor is { HasArea: true } editor) editor.SetCurrentLayers(ids);
        else { s.Select(ids); _editor?.KeepSelection(); }
        Board.Focus();
    }

    /// A layer row's outermost group — the last of `GroupIds`.
    private static string? OuterGroup(ShotElement e)
        => e.GroupIds.IsDefaultOrEmpty ? null : e.GroupIds[^1];

    /// A group's own row — picks the group's whole membership. It carries no Tag, so it
    /// can't be mistaken for a single layer's row.
    private FrameworkElement GroupRow(int number, IReadOnlyList<string> members, bool picked)
    {
        var dock = new DockPanel();
        var icon = new Path { Style = (Style)FindResource("Icon"), Width = 12, Height = 12,
            Stretch = Stretch.Uniform, Data = (Geometry)FindResource("Icon.Folder"),
            Margin = new(5, 0, 6, 0), Opacity = 0.8 };
        dock.Children.Add(icon);
        dock.Children.Add(new TextBlock { Text = $"그룹 {number}", FontSize = 11, Foreground = RowText,
            VerticalAlignment = VerticalAlignment.Center });
        var row = new Border { Child = dock, Height = 24,
            Margin = new(-4, 0, -4, 1), Padding = new(2, 0, 2, 0), CornerRadius = new(4),
            Background = picked ? RowPicked : RowBack,
            ToolTip = "누르면 그룹을 다 고르기 · Ctrl 더하기 · 풀기 Ctrl+Shift+G" };

        // Hover colouring applies only to unpicked rows, so a picked row keeps its colour.
        if (!picked)
        {
            row.MouseEnter += (_, _) => row.Background = RowHover;
            row.MouseLeave += (_, _) => row.Background = RowBack;
        }
        // A click counts only if it was pressed on this row and not dragged off it
        var pressed = false;
        row.MouseLeftButtonDown += (_, _) => pressed = true;
        row.MouseLeave += (_, _) => pressed = false;
        row.MouseLeftButtonUp += (_, _) =>
        {
            _layerDragId = null;
            if (!pressed || _session is not { } s) return;
            pressed = false;
            // Ctrl adds the group to what is already picked. A plain click replaces the pick with
            // the group.
            PickLayers(s, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                ? PickedLayers(s).Union(members).ToList() : members);
        };
        return row;
    }

    private FrameworkElement LayerRow(ShotElement element, IReadOnlyList<ShotElement> members,
        IReadOnlyList<ShotElement> parts, bool picked, IReadOnlyDictionary<string, int> numbers, bool indent = false)
    {
        var ids = members.Select(m => m.Id).ToList();
        var allHidden = members.All(m => m.Hidden);
        var anyLocked = members.Any(m => m.Locked);

        var eye = LayerToggle(allHidden ? "Icon.EyeOff" : "Icon.Eye",
            allHidden ? "보이기" : "숨기기 · 그리지도 · 고르지도 · 굽지도 않는다", !allHidden,
            () => _session?.Do(scene => ShotEdits.ToggleHidden(scene, ids)));
        var lockButton = LayerToggle(anyLocked ? "Icon.Lock" : "Icon.Unlock",
            anyLocked ? "잠금 풀기 · Ctrl+Shift+L" : "잠그기 · Ctrl+Shift+L", anyLocked,
            () => _session?.Do(scene => ShotEdits.ToggleLock(scene, ids)));

        FrameworkElement name = element.Id == _layerRenamingId ? RenameBox()
            : new TextBlock
            {
                Text = RowName(element, members, numbers), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = allHidden ? RowMuted : RowText, Margin = new(4, 0, 0, 0)
            };

        // The name is added last and fills the space left between the thumbnail and the lock
        // button.
        var line = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(eye, Dock.Left);
        DockPanel.SetDock(lockButton, Dock.Right);
        // LayerRow is only built inside BuildLayersNow's session check, so the session is set
        // here.
        var thumb = LayerThumb(_session!.Scene, element, parts);
        DockPanel.SetDock(thumb, Dock.Left);
        line.Children.Add(eye);
        line.Children.Add(thumb);
        line.Children.Add(lockButton);
        line.Children.Add(name);

        var row = new Border { Child = line, Height = LayerRowHeight,
            // `indent` sets a grouped layer in under its group's row.
            Margin = new(-4, 0, -4, 1), Padding = new(indent ? 16 : 2, 0, 2 , 0), CornerRadius = new(4),
            Background = picked ? RowPicked : RowBack, BorderBrush = DropLine,
            BorderThickness = new(0), Tag = element.Id, AllowDrop = true,
            ToolTip = "누르면 고르기 · Ctrl 더하기 · Shift 범위 · 끌어서 차례 바꾸기 · 두 번 누르기 · F2 이름 바꾸기 · 오른쪽 클릭 메뉴" };

        if (!picked)
        {
            row.MouseEnter += (_, _) => row.Background = RowHover;
            row.MouseLeave += (_, _) => row.Background = RowBack;
        }
        // Picking and drag-reordering; the row's Tag names the layer it stands for.
        row.PreviewMouseLeftButtonDown += OnLayerPress;
        row.MouseMove += OnLayerMove;
        row.MouseLeftButtonUp += OnLayerRelease;
        row.DragOver += OnLayerDragOver;
        row.DragLeave += (_, _) => row.BorderThickness = new(0);
        row.Drop += OnLayerDrop;
        return row;
    }

    /// The create-new-layer slot: where the next drawn element will land. Nothing is
    /// stored until an element is drawn into it.
    private FrameworkElement NewLayerRow(int number)
    {
        var slot = new DockPanel();
        // A blank thumbnail — nothing has been drawn into it yet.
        var checker = new Border { Width = 36, Height = 28,
            BorderBrush = ThumbEdge, BorderThickness = new(1), Background = ThumbChecker,
            Margin = new(24, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(checker, Dock.Left);
        slot.Children.Add(checker);
        slot.Children.Add(new TextBlock { Text = "Layer " + number, FontSize = 11, Foreground = RowText,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 0, 0) });

        var row = new Border { Child = slot, Height = LayerRowHeight,
            Margin = new(-4, 0, -4, 1), Padding = new(2, 0, 2, 0), CornerRadius = new(4),
            Background = RowPicked, Tag = NewLayerRowId,
            ToolTip = "새 레이어 · 다음에 그린 것부터 이 레이어에 들어갑니다(비어 있으면 저장하지 않습니다)" };

        // The slot has no handlers and is always drawn picked. OnLayerPress ignores its Tag.
        return row;
    }
}
