/*
 * Runs the layers panel's menus and buttons, the layer merge commands, the base-to-layer and
 * flatten commands, and the sizing of the inspector column and layers row. Merge-down,
 * merge-selected and merge-visible take layer names from the scene's layer rows and pass them to
 * MergeInto. MergeInto makes one s.Do edit and then selects the receiving layer. Flattening goes
 * through Merge instead: it renders the shown elements, encodes them to PNG off the UI thread, and
 * drops the result if the session or scene changed meanwhile. The _merging flag stops a second
 * merge from starting while one is running. The inspector width and layers height are stored as
 * wanted values and clamped to the current space whenever a size changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AX.Base.UI;
using AX.Shot;

namespace EVRARO;

public partial class ShotWindow : Window
{
    /// <summary>
    /// Cancels the menu when there is no session, the source is not a DependencyObject, or the
    /// click is inside a TextBox. Otherwise it walks up to the row Border, a tagged direct child of
    /// LayersBody. That row is picked alone only if its members are not already all picked, so
    /// right-clicking inside a multi-row selection keeps it.
    /// </summary>
    void OnLayersMenu(object sender, ContextMenuEventArgs e)
    {
        var session = _session;
        if (session == null || e.OriginalSource is not DependencyObject src || FindAncestor<TextBox>(src) != null)
        {
            e.Handled = true;
            return;
        }

        for (var d = src; d != null && d != LayersBody; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Border { Tag: string row } && VisualTreeHelper.GetParent(d) == LayersBody)
            {
                var members = RowMembers(session.Scene, [row]);
                if (!members.IsSubsetOf(PickedLayers(session)))
                {
                    PickLayers(session, [row]);
                }

                break;
            }
        }

        FillLayersMenu(LayersBody.ContextMenu!);
    }

    /// 레이어 ▾ 단추 — 우클릭 메뉴와 같은 항목을 단추 아래에 연다.
    void OnLayersMenuClick(object sender, RoutedEventArgs e)
    {
        // The menu is created once and kept; FillLayersMenu refills it on every click so its items
        // match the current state.
        _layersButtonMenu ??= new ContextMenu
        {
            PlacementTarget = LayersMenuButton,
            Placement = PlacementMode.Bottom,
        };
        FillLayersMenu(_layersButtonMenu);
        _layersButtonMenu.IsOpen = true;
    }

    void OnLayerGroupClick(object sender, RoutedEventArgs e)
    {
        _editor?.Group();
        Board.Focus();
    }

    void OnLayerNewClick(object sender, RoutedEventArgs e)
    {
        _editor?.NewLayer();
        Board.Focus();
    }

    void OnLayerDeleteClick(object sender, RoutedEventArgs e)
    {
        // Before deleting, a partial selection is widened to the whole layers it touches.
        PickWholeLayers();
        _editor?.Delete();
        Board.Focus();
    }

    /// <summary>
    /// Replaces the selection with every member of each row it touches. Does nothing when the
    /// selection is empty or the editor has an area selection, and calls Select only when the set
    /// actually changes.
    /// </summary>
    void PickWholeLayers()
    {
        if (_session is not { Selection.IsEmpty: false })
        {
            return;
        }

        if (_editor is { HasArea: true })
        {
            return;
        }

        var session = _session;
        var rows = RowMembers(session.Scene, session.Selection);
        if (!rows.SetEquals(session.Selection))
        {
            session.Select(rows);
        }
    }

    /// <summary>
    /// A row can merge unless all its members are hidden or any one is locked. {hidden, visible}
    /// passes and {visible, locked} fails. An empty list fails, because All is true for it.
    /// </summary>
    internal static bool Mergeable(IReadOnlyList<ShotElement> members) =>
        !members.All(m => m.Hidden) && !members.Any(m => m.Locked);

    /// <summary>
    /// Needs OnlyLayer to give an id. Returns that row and the row after it in LayerRows order.
    /// Returns null if the row is not found, is the last row, or either row cannot merge.
    /// </summary>
    static (string Under, string Over)? MergeDownPair(ShotSession s)
    {
        var id = OnlyLayer(s);
        if (id == null)
        {
            return null;
        }

        var rows = LayerRows(s.Scene);
        var i = rows.FindIndex(r => r.Head.Id == id);
        return i < 0 || i + 1 >= rows.Count ||
            !Mergeable(rows[i].Members) || !Mergeable(rows[i + 1].Members)
            ? null
            : (rows[i].Name, rows[i + 1].Name);
    }

    /// 합칠 수 있는 레이어의 이름을 위에서부터 — 모두 숨었거나 잠긴 것이 든 레이어는 지나친다.
    static List<string>? VisibleMergeable(ShotScene scene) =>
        LayerRows(scene).Where(r => Mergeable(r.Members)).Select(r => r.Name).ToList();

    internal void MergeDown()
    {
        if (_session is { } s && MergeDownPair(s) is { } pair)
        {
            // The chosen row is the source, and the following row receives it.
            MergeInto(s, [pair.Under], pair.Over);
        }
    }

    /// 고른 레이어가 둘 이상이고 모두 합칠 수 있을 때 그 이름들을 위에서부터.
    static List<string>? SelectedMergeable(ShotSession s)
    {
        // Fewer than two selected elements cannot name two layers.
        if (s.Selection.Count < 2)
        {
            return null;
        }

        var keys = ShotLayers.Keys(s.Scene);
        // Maps element ids to layer keys. Ids with no key are dropped, and two elements of one
        // layer count once.
        var picked = s.Selection.Where(keys.ContainsKey).Select(id => keys[id]).ToHashSet();
        if (picked.Count < 2)
        {
            return null;
        }

        // Re-reading LayerRows puts the result in panel order, whatever the selection order was.
        var rows = LayerRows(s.Scene).Where(r => picked.Contains(r.Name)).ToList();
        return rows.Count >= 2 && rows.All(r => Mergeable(r.Members)) ? rows.Select(r => r.Name).ToList() : null;
    }

    internal void MergeSelected()
    {
        if (_session is { } s && SelectedMergeable(s) is { } rows)
        {
            // The first row in panel order receives the others, and up: true makes it use
            // ShotLayers.MergeUp.
            MergeInto(s, rows.Skip(1), rows[0], up: true);
        }
    }

    /// 합칠 수 있는 레이어를 전부 한 장으로 — 맨 아래 레이어가 받는다.
    internal void MergeVisible()
    {
        if (_session is not { } s ||
            VisibleMergeable(s.Scene) is not { Count: >= 2 } rows)
        {
            return;
        }

        // The last row receives the rest; for rows [A, B, C], A and B go into C.
        MergeInto(s, rows.Take(rows.Count - 1), rows[^1]);
    }

    /// <summary>
    /// Commits pending text first so the edit is part of the scene being merged.
    /// </summary>
    void MergeInto(ShotSession s, IEnumerable<string> from, string into, bool up = false)
    {
        _editor?.CommitText();
        var sources = from.ToHashSet();
        s.Do(scene =>
        {
            // Reads the receiving layer's custom name before merging: the first root member with a
            // non-null name, or null if none has one.
            var name = ShotLayers.Members(scene, [into]).Select(scene.Find)
                .Where(e => e is { ContainerId: null })
                .Select(e => CustomLayerName(e!))
                .FirstOrDefault(n => n != null);
            var moved = ShotLayers.Members(scene, sources);
            var merged = up ? ShotLayers.MergeUp(scene, sources, into) : ShotLayers.Merge(scene, sources, into);
            // Each moved root element whose custom name differs from the receiver's gets that
            // name, so the merged layer shows one name.
            return ShotEdits.Replace(merged, merged.Elements
                .Where(e => moved.Contains(e.Id) && e.ContainerId == null && CustomLayerName(e) != name)
                .Select(e => WithLayerName(e, name).Touched()));
        });
        s.Select(ShotLayers.Members(s.Scene, [into]));
        Board.Focus();
    }

    /// 바탕 그림을 걷어 Layer 0이라는 이름의 레이어로 옮긴다 — 바탕은 같은 크기의 빈 그림이 된다.
    internal void BaseToLayer()
    {
        // Only for image scenes whose base has not already been cleared.
        if (_session is not { Scene.IsBoard: false, Scene.BaseCleared: false } s)
        {
            return;
        }

        _editor?.CommitText();
        var current = s.Scene;
        // Set inside the edit only when the new layer row exists, so later code can select it.
        string? made = null;
        try
        {
            // An ArgumentException from Blank or the edit is shown as the picture being too large,
            // and nothing is selected.
            var blank = PngChunks.Blank(current.BaseWidth, current.BaseHeight);
            s.Do(scene =>
            {
                var (r, m) = ShotEdits.BaseToLayer(scene, s.BasePng, blank);
                // If the edit made no layer, the scene returns as is, unnamed.
                if (m == null || r.Find(m) is not { } row)
                {
                    return r;
                }

                made = m;
                return ShotEdits.Replace(r, [WithLayerName(row, "Layer 0")]);
            });
        }
        catch (ArgumentException)
        {
            StatusText.Text = "바탕을 레이어로 바꾸지 못했습니다 · 그림이 너무 큽니다";
            return;
        }

        // Checked against the scene after Do before selecting.
        if (made != null && s.Scene.Find(made) != null)
        {
            s.Select([made]);
        }

        StatusText.Text = "바탕을 레이어로 바꿨습니다 · Layer 0 · 옮기기 · 크기 · 돌리기 · 되돌리기 Ctrl+Z";
        Board.Focus();
    }

    /// 보이는 최상위 레이어를 (바탕이 있으면 바탕과 함께) 그림 한 장으로 합치고 나머지는 지운다.
    /// 보이는 것이 없으면 모두 지운다.
    internal void FlattenImage()
    {
        if (_session is not { } s)
        {
            return;
        }

        // Roots are all top-level elements, and shown are the non-hidden ones. With nothing shown,
        // every root is removed in one edit.
        var roots = s.Scene.Elements.Where(e => e.ContainerId == null).Select(e => e.Id).ToList();
        var shown = s.Scene.Elements.Where(e => e.ContainerId == null && !e.Hidden).Select(e => e.Id).ToList();
        if (shown.Count == 0)
        {
            s.Do(scene => ShotEdits.Remove(scene, roots));
            return;
        }

        // Non-board scenes include the base picture. Passing all roots as removeAlso also removes
        // hidden top-level elements.
        Merge(s, shown, null, s.Scene.IsBoard ? null : Board.BaseImage, roots);
    }

    async void Merge(ShotSession s, IReadOnlyList<string> ids, string? nameFrom,
        BitmapSource? withBase, IReadOnlyCollection<string>? removeAlso)
    {
        // Because this is async void, a click during encoding would start a second run; the flag
        // ignores it.
        if (_merging)
        {
            return;
        }

        _merging = true;
        _editor?.CommitText();
        var scene = s.Scene;
        var said = StatusText.Text;
        try
        {
            StatusText.Text = "레이어를 합치는 중…";
            Mouse.OverrideCursor = Cursors.Wait;
            // Null means nothing visible to render; the old status comes back.
            if (RenderMerge(scene, ids, withBase, null) is not { } shot)
            {
                StatusText.Text = said;
                return;
            }

            byte[] png;
            // Encodes off the UI thread. If the PNG is over 64 MiB and detail is above 1, it
            // renders again at lower detail. The factor uses a square root because pixel count
            // grows with the square of detail, and 0.9 adds margin. For detail 4 and 100 MiB: 4 ×
            // √0.64 × 0.9 = 2.88. Detail cannot go below 1, so the loop ends there.
            while (true)
            {
                var picture = shot.Picture;
                png = await OffUi(() => ShotPainter.EncodePng(picture));
                if (png.Length <= 64L * 1024 * 1024 || shot.Detail <= 1)
                {
                    break;
                }

                shot = RenderMerge(scene, ids, withBase,
                    Math.Max(1, shot.Detail * Math.Sqrt(64.0 * 1024 * 1024 / png.Length) * 0.9))!.Value;
            }

            var file = ShotImageFile.Create(png, "image/png", shot.Picture.PixelWidth, shot.Picture.PixelHeight);
            // A scene reference change during the await means the picture shows an old state.
            if (_session != s || !ReferenceEquals(s.Scene, scene))
            {
                // 인코딩하는 동안 작도가 바뀌었다면 합친 그림은 옛 상태의 것이니 버린다.
                StatusText.Text = "합치는 동안 작도가 바뀌어 그만뒀습니다 · 다시 해 주세요";
                return;
            }

            string? merged = null;
            s.Do(current =>
            {
                // ApplyMerge runs on the scene current inside Do; removeAlso then removes the
                // remaining roots.
                var next = ApplyMerge(current, ids, nameFrom, shot.Frame, file, out merged);
                return removeAlso != null ? ShotEdits.Remove(next, removeAlso) : next;
            });
            if (merged != null && s.Scene.Find(merged) != null)
            {
                s.Select([merged]);
            }

            StatusText.Text = said;
            Board.Focus();
        }
        catch (ArgumentException)
        {
            // Covers the size limit thrown by RenderMerge and any ArgumentException from encoding
            // or the file.
            StatusText.Text = "레이어를 합치지 못했습니다 · 합친 그림이 너무 큽니다";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Other failures are logged. OutOfMemory and StackOverflow are not caught and
            // propagate.
            CrashGuard.Log("shot-merge", ex);
            StatusText.Text = "레이어를 합치지 못했습니다";
        }
        finally
        {
            // Runs on every path, early returns included, so the flag and wait cursor are always
            // cleared.
            _merging = false;
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Frame is the scene box the picture covers, and Detail is the render scale used; the base
    /// path always uses 1.
    /// </summary>
    internal readonly record struct MergeShot(Box Frame, BitmapSource Picture, double Detail);

    /// 고른 레이어 가운데 숨지 않은 개체를 그림 하나로 떠 낸다 — 바탕과 함께면 바탕 안쪽만, 아니면 개체를 감싼 틀만큼.
    internal static MergeShot? RenderMerge(ShotScene scene, IReadOnlyCollection<string> ids,
        BitmapSource? withBase, double? detail)
    {
        // Takes non-hidden elements whose id is chosen or whose direct ContainerId is chosen.
        var chosen = ids.ToHashSet();
        var chosenElements = scene.Elements
            .Where(e => !e.Hidden && (chosen.Contains(e.Id) || (e.ContainerId is { } box && chosen.Contains(box))))
            .ToList();
        if (chosenElements.Count == 0)
        {
            return null;
        }

        // The union of paint bounds over all chosen elements.
        var area = chosenElements.Select(ShotGeometry.PaintBounds)
            .Aggregate((a, b) =>
            {
                var left = Math.Min(a.X, b.X);
                var top = Math.Min(a.Y, b.Y);
                return new Box(left, top, Math.Max(a.X + a.Width, b.X + b.Width) - left,
                    Math.Max(a.Y + a.Height, b.Y + b.Height) - top);
            });
        // Adds a 2-unit margin and rounds outward. X 10.3 with width 5 gives x0 = 8 and x1 = 18.
        var x0 = Math.Floor(area.X - 2);
        var y0 = Math.Floor(area.Y - 2);
        var x1 = Math.Ceiling(area.X + area.Width + 2);
        var y1 = Math.Ceiling(area.Y + area.Height + 2);
        // Rejects a side over 32768 or an area over 256 Mi units; Merge reports this as too large.
        if (x1 - x0 > 32768 || y1 - y0 > 32768 || (x1 - x0) * (y1 - y0) > 256.0 * 1024 * 1024)
        {
            throw new ArgumentException("합친 그림이 상한을 넘는다");
        }

        // The base path clips the frame to the base rectangle and renders the scene cropped there,
        // with the base.
        if (withBase is not null && !scene.IsBoard)
        {
            // 바탕과 함께 합칠 때는 바탕 밖으로 나간 부분을 자른다.
            var l = Math.Max(0, x0);
            var t = Math.Max(0, y0);
            var r = Math.Min(scene.BaseWidth, x1);
            var bottom = Math.Min(scene.BaseHeight, y1);
            if (r <= l || bottom <= t)
            {
                // 바탕 안에 보일 것이 없으니 합치지 않는다.
                return null;
            }

            var bb = new Box(l, t, r - l, bottom - t);
            return new MergeShot(bb,
                ShotPainter.Render(scene with { Crop = bb }, withBase), 1);
        }

        var frame = new Box(x0, y0, x1 - x0, y1 - y0);
        // Without a base the render drops base size and background and keeps only the chosen
        // elements, cropped to the frame.
        var content = scene with { BaseWidth = 0, BaseHeight = 0, Background = null, Crop = frame,
            Elements = [.. chosenElements] };
        // When the caller gives no detail, ShotPainter picks one; RenderDetail is used only above
        // 1.
        detail ??= ShotPainter.DetailScale(scene, chosenElements, frame.Width, frame.Height);
        return new MergeShot(frame, detail > 1 ? ShotPainter.RenderDetail(content, frame, detail.Value) :
            ShotPainter.Render(content), detail.Value);
    }

    /// 고른 레이어들을 합친 그림 하나로 바꿔 넣는다: 그림은 고른 것 가운데 맨 뒤의 자리로 옮기고 고른 것들은 지우며,
    /// nameFrom이 있으면 그 레이어의 이름을 잇는다.
    internal static ShotScene ApplyMerge(ShotScene scene, IReadOnlyCollection<string> ids,
        string? nameFrom, Box frame, ShotImageFile file, out string? mergedId)
    {
        var chosen = ids.ToHashSet();
        // Roots [A, B, C, D] with {A, C} chosen give bottom = 2 and below = D, the anchor passed
        // to MoveBefore. A and C are then removed.
        var roots = scene.Elements.Where(e => e.ContainerId == null).Select(e => e.Id).ToList();
        var bottom = roots.FindLastIndex(chosen.Contains);
        var below = roots.Skip(bottom + 1).FirstOrDefault(r => !chosen.Contains(r));
        var (next, id) = ShotEdits.AddImage(scene, file, frame);
        next = ShotEdits.MoveBefore(next, [id], below);
        next = ShotEdits.Remove(next, chosen);
        // Names the new image from nameFrom's layer: its custom name if LayerNumbers lists it,
        // otherwise LayerName with those numbers.
        if (nameFrom != null && scene.Find(nameFrom) is { } origin &&
            next.Find(id) is { } made)
        {
            var numbers = LayerNumbers(scene);
            next = ShotEdits.Replace(next, [WithLayerName(made, numbers.ContainsKey(origin.Id) ? CustomLayerName(origin)! : LayerName(origin, numbers))]);
        }

        // Set to the new image id even when the renaming branch is skipped.
        mergedId = id;
        return next;
    }

    /// 검사기 접힘 단추 — 펼침 상태를 설정에 적는다(적지 못하면 그대로 둔다).
    void OnInspectorToggleClick(object sender, RoutedEventArgs e)
    {
        // Toggles first and then saves; an IO or access failure keeps the new state unsaved.
        ShowInspector(!_inspectorOpen);
        try
        {
            ShotHost.Shot.SetShotInspectorOpen(_inspectorOpen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// 접힘·펼침. 접은 칸은 40 픽셀로 줄어들고, 펼치면 원하는 폭을 편집 영역에 맞춘 폭으로 돌아온다.
    internal void ShowInspector(bool open)
    {
        // Layout changes only on a real change, but the tooltip is refreshed on every call.
        if (open != _inspectorOpen)
        {
            _inspectorOpen = open;
            InspectorColumn.Width = new GridLength(open ? InspectorFit : 40);
            var visibility = open ? Visibility.Visible : Visibility.Collapsed;
            InspectorBody.Visibility =
                InspectorGrip.Visibility = InspectorTitle.Visibility = visibility;
            InspectorHeader.Margin = InspectorHeaderMargin(open);
        }

        InspectorToggle.ToolTip = InspectorLook.Tip(open, ShotHost.Common.ShortcutFor("inspector.panel"));
    }

    /// 시작 때 저장된 검사기 폭과 레이어 칸 높이를 되살리고,
    /// 편집 영역과 검사기 본체의 크기가 바뀔 때마다 다시 맞춘다.
    void RestoreInspectorSize()
    {
        if (ShotHost.Shot.ShotInspectorWidth is double width)
        {
            // A saved width is clamped between 220 and InspectorMaxWidth.
            _inspectorWanted = Math.Clamp(width, 220, InspectorMaxWidth);
        }

        InspectorColumn.Width = new GridLength(_inspectorWanted);
        // Refits the width each time the editor resizes, using the wanted value rather than the
        // current width.
        Editor.SizeChanged += (_, _) => FitInspectorWidth();
        if (ShotHost.Shot.ShotLayersHeight is double height)
        {
            _layersWanted = Math.Max(LayersMinHeight, height);
        }

        LayersRow.Height = new GridLength(_layersWanted);
        InspectorBody.SizeChanged += (_, _) => FitLayersRow();
    }

    /// 편집 영역에서 도구 막대와 작도 판 300 픽셀을 뺀 폭까지만 — 220 픽셀 밑으로는 줄이지 않는다.
    double InspectorMost => Editor.ActualWidth > 0
        ? Math.Max(220, Math.Min(InspectorMaxWidth, Editor.ActualWidth - EditorToolBar.ActualWidth - 300))
        : InspectorMaxWidth;
    /// <summary>
    /// With wanted 500, editor 1000 and toolbar 100, the limit is 600 and the fit is 500; with
    /// editor 500 the limit is 220 and the fit is 220.
    /// </summary>
    double InspectorFit => Math.Clamp(_inspectorWanted, 220, InspectorMost);

    void FitInspectorWidth()
    {
        if (!_inspectorOpen)
        {
            return;
        }

        var wanted = InspectorFit;
        // The 0.5 tolerance avoids resetting the width for sub-pixel differences.
        if (Math.Abs(InspectorColumn.Width.Value - wanted) > 0.5)
        {
            InspectorColumn.Width = new GridLength(wanted);
        }
    }

    /// 레이어 칸이 손잡이와 색 카드를 밀어내지 않을 만큼까지.
    double LayersMost => Math.Max(LayersMinHeight, InspectorBody.ActualHeight
        - 80 - LayersGrip.ActualHeight - ColorCard.ActualHeight - ColorCard.Margin.Bottom);

    void FitLayersRow()
    {
        // Before layout the height is 0 and clamping would be meaningless.
        if (InspectorBody.ActualHeight <= 0)
        {
            return;
        }

        // _layersWanted is never lowered here, so the row grows back when the body gets taller.
        var wanted = Math.Clamp(_layersWanted, LayersMinHeight, LayersMost);
        if (Math.Abs(LayersRow.Height.Value - wanted) > 0.5)
        {
            LayersRow.Height = new GridLength(wanted);
        }
    }

    void OnInspectorGripDrag(object sender, DragDeltaEventArgs e)
    {
        // Subtracts the horizontal change, so dragging right narrows the column. The width is
        // clamped to the same 220 to InspectorMost range and stored as the wanted width.
        _inspectorWanted = Math.Clamp(InspectorColumn.ActualWidth - e.HorizontalChange, 220, InspectorMost);
        InspectorColumn.Width = new GridLength(_inspectorWanted);
    }
}
