/*
 * Builds the shot window's layers panel. It creates the base-picture row and the small icon
 * buttons for each row, turns mouse press, move and release on rows into either a selection click
 * or a drag-and-drop reorder, and keeps a thumbnail for every row. A press only records
 * `_layerDragId` and `_layerPress`. OnLayerMove turns that into a drag, and OnLayerRelease turns
 * it into a pick, so each gesture becomes at most one of the two. A dropped drag goes through
 * MoveLayers as a single session edit. Thumbnails are cached in `_thumbs`, shown at once, and
 * rebaked at idle priority in short slices whenever their inputs change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using EVRARO.Shot;

namespace EVRARO
{
    public partial class ShotWindow : Window
    {
        /// <summary>
        /// Docks the lock icon right and the thumbnail left, and lets the label fill the rest;
        /// picked only chooses the background brush. The lock-icon press and a double-click on the
        /// row both clear `_layerDragId` before BaseToLayer, so no pending row drag survives the
        /// conversion.
        /// </summary>
        FrameworkElement BaseRow(bool picked)
        {
            var top = new DockPanel();
            var lockBtn = new Path
            {
                Style = (Style)FindResource("Icon"),
                Width = BaseLockSize,
                Height = BaseLockSize,
                Stretch = Stretch.Uniform,
                Data = (Geometry)FindResource("Icon.Lock"),
                Margin = new Thickness(0, 0, 5.5, 0),
                Opacity = 0.45,
                Cursor = Cursors.Hand,
                ToolTip = "바탕을 레이어로(Layer 0) · 옮기기 · 크기 · 돌리기",
            };
            lockBtn.MouseLeftButtonDown += (_, e) =>
            {
                // Marked handled so the row's own press handler does not also see this press.
                e.Handled = true;
                _layerDragId = null;
                BaseToLayer();
            };
            DockPanel.SetDock(lockBtn, Dock.Right);
            top.Children.Add(lockBtn);
            // BaseThumb registers its image under BaseThumbId and may queue a bake, so
            // `_session.Scene` must already be set.
            var thumb = BaseThumb(_session.Scene);
            thumb.Margin = new Thickness(24, 0, 4, 0);
            DockPanel.SetDock(thumb, Dock.Left);
            top.Children.Add(thumb);
            top.Children.Add(new TextBlock
            {
                Text = _session.Scene.BaseMask == null ? "바탕 그림" : "바탕 그림 · 마스크",
                FontSize = 11,
                Foreground = RowMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            });
            // Tag is null, unlike layer rows whose Tag is their id; OnLayerPress ignores such
            // rows, and MoveLayers reads a null target as the bottom.
            var row = new Border
            {
                Child = top,
                Height = LayerRowHeight,
                Margin = new Thickness(-4, 0, -4, 0),
                Padding = new Thickness(2, 0, 2, 0),
                CornerRadius = new CornerRadius(4),
                Background = picked ? RowPicked : RowBack,
                ToolTip = "바탕 그림 · 늘 맨 아래 · 누르면 현재 레이어 · 두 번 누르면 레이어로(옮길 수 있게) · 영역을 고르고 Delete 로 지울 수 있습니다",
                Tag = null,
                AllowDrop = true,
            };
            row.MouseLeftButtonUp += OnBaseRowRelease;
            row.MouseLeftButtonDown += (_, e) =>
            {
                // Single clicks are left to OnBaseRowRelease on button up.
                if (e.ClickCount != 2)
                {
                    return;
                }

                e.Handled = true;
                _layerDragId = null;
                BaseToLayer();
            };
            return row;
        }

        /// <summary>
        /// Makes the base layer current and returns keyboard focus to Board, except when the
        /// scene's base is cleared, where the release is only swallowed. `_layerDragId` is cleared
        /// first so a press begun on a layer row does not later count as a click.
        /// </summary>
        void OnBaseRowRelease(object sender, MouseButtonEventArgs e)
        {
            _layerDragId = null;
            if (_session?.Scene is { BaseCleared: true })
            {
                e.Handled = true;
                return;
            }

            _editor?.PickBaseLayer();
            Board.Focus();
        }

        /// <summary>
        /// The on flag only sets icon opacity (0.9 versus 0.35), so showing a new state means
        /// building a new button.
        /// </summary>
        Button LayerToggle(string icon, string tip, bool on, Action act)
        {
            var b = new Button
            {
                Style = (Style)FindResource("PropAct"),
                Width = ToggleWidth,
                Height = 20,
                ToolTip = tip,
            };
            b.Content = new Path
            {
                Style = (Style)FindResource("Icon"),
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Data = (Geometry)FindResource(icon),
                Opacity = on ? 0.9 : 0.35,
            };
            // Handled before act runs, so the routed Click stops at this button.
            b.Click += (_, e) =>
            {
                e.Handled = true;
                act();
            };
            return b;
        }

        /// <summary>
        /// 레이어에 누름 — 글자 풀·단추가 아닐 때 끌기를 시작한다.
        /// (행의 손잡이나 단추가 마우스를 잡은 채 따라 끌리지 않게.)
        /// </summary>
        void OnLayerPress(object sender, MouseButtonEventArgs e)
        {
            // Checks the visual ancestors of what was actually hit, so row buttons and rename
            // boxes keep their own mouse handling.
            if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject t && FindAncestor<TextBox>(t) != null)
            {
                return;
            }

            // Only rows tagged with a real layer id can be dragged; the base row and the new-layer
            // row are skipped.
            if (sender is not Border row || row.Tag is not string id || id == NewLayerRowId)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                e.Handled = true;
                _layerDragId = null;
                BeginLayerRename(id);
                return;
            }

            // Only recorded here; OnLayerMove decides whether this becomes a drag and
            // OnLayerRelease whether it becomes a pick.
            _layerPress = e.GetPosition(LayersBody);
            _layerDragId = id;
        }

        void OnLayerMove(object sender, MouseEventArgs e)
        {
            if (_layerDragId == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var off = e.GetPosition(LayersBody) - _layerPress;
            // Only vertical travel counts, measured from the recorded press point in LayersBody
            // coordinates.
            if (Math.Abs(off.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return; // 누름만으로는 레이어를 건드리지 않는다
            }

            var id = _layerDragId;
            // Cleared before dragging, so OnLayerRelease finds no id afterwards and a drag never
            // also acts as a click.
            _layerDragId = null;
            if (_session is { } session)
            {
                // With an area picked in the editor, the dragged set is every picked row if the
                // pressed row is among them, otherwise just that row. Without an area,
                // `_layerDragging` stays null and the drop uses the session selection, which is
                // first replaced by the pressed row's members if that row was not selected.
                if (_editor is { HasArea: true })
                {
                    var picked = PickedRows(session);
                    _layerDragging = picked.Contains(id) ? picked : new List<string> { id };
                }
                else
                {
                    _layerDragging = null;
                    if (!session.Selection.Contains(id))
                    {
                        session.Select(RowMembers(session.Scene, [id]));
                    }
                }
            }

            try
            {
                // Blocks until drop or cancel. The payload carries only the pressed id;
                // OnLayerDrop takes the real set from `_layerDragging` or the selection. If WPF
                // refuses to start the drag, the exception is swallowed and the selection set
                // above stays.
                DragDrop.DoDragDrop(sender as DependencyObject,
                    new DataObject(LayerDragFormat, id), DragDropEffects.Move);
            }
            catch (InvalidOperationException)
            {
            }
        }

        void OnLayerRelease(object sender, MouseButtonEventArgs e)
        {
            if (_layerDragId is not { } id || _session is not { } session)
            {
                return;
            }

            _layerDragId = null;
            // Top-level row heads in LayerRows order; Shift ranges are cut from this list.
            var order = LayerRows(session.Scene).Select(r => r.Head.Id).ToList();
            var mods = Keyboard.Modifiers;
            var picked = PickedRows(session);
            // Shift with an anchor picks the inclusive span between the anchor and the clicked
            // row, e.g. anchor at index 4 and click at 1 give GetRange(1, 4), which covers indexes
            // 1 to 4. If either id is missing from order, the click falls through to the Ctrl or
            // plain case.
            if (mods.HasFlag(ModifierKeys.Shift) &&
                _layerAnchor is { } anchor &&
                order.IndexOf(anchor) is var i1 and >= 0 &&
                order.IndexOf(id) is var i2 and >= 0)
            {
                PickLayers(session, order.GetRange(Math.Min(i1, i2), Math.Abs(i1 - i2) + 1));
                return; // 기준이 바뀌지 않는다
            }

            // Ctrl toggles the clicked row in or out of the picked rows and makes it the new
            // anchor.
            if (mods.HasFlag(ModifierKeys.Control))
            {
                PickLayers(session, picked.Contains(id)
                    ? picked.Where(x => x != id).ToList()
                    : [.. picked, id]);
                _layerAnchor = id;
                return;
            }

            PickLayers(session, [id]);
            _layerAnchor = id;
        }

        void OnLayerDragOver(object sender, DragEventArgs e)
        {
            // Only layer drags over a Border are accepted, and the 2 px top edge marks where the
            // rows would land.
            var ok = e.Data.GetDataPresent(LayerDragFormat) && sender is Border;
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            if (ok)
            {
                ((Border)sender).BorderThickness = new Thickness(0, 2, 0, 0);
            }

            e.Handled = true;
        }

        void OnLayerDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (sender is not Border row || _session is not { } session ||
                !e.Data.GetDataPresent(LayerDragFormat))
            {
                return;
            }

            // Clears the drop marker set in OnLayerDragOver before moving.
            row.BorderThickness = new Thickness(0);
            // The target is this row's Tag; the base row's null Tag moves the rows to the bottom.
            MoveLayers(_layerDragging ?? session.Selection, row.Tag as string);
        }

        /// <summary>레이어 줄들을 한 자리로 옮긴다 — above 줄 바로 위로, 없으면 맨 아래로.</summary>
        internal void MoveLayers(IEnumerable<string> ids, string above)
        {
            if (_session is not { } session)
            {
                return;
            }

            // Expands ids to whole rows so each row moves with all its members.
            var moving = RowMembers(session.Scene, ids);
            // Dropping onto a row that is itself moving has no place to go, so nothing changes.
            if (above != null && moving.Contains(above))
            {
                return; // 제 줄 위는 자리가 없다
            }

            // Top-level ids in scene order, bottom first: a null target moves the block in front
            // of the first row that stays, which is the bottom.
            var rows = session.Scene.Elements.Where(e => e.ContainerId == null)
                .Select(e => e.Id).ToList();
            string before;
            if (above == null)
            {
                before = rows.FirstOrDefault(x => !moving.Contains(x));
            }
            else
            {
                var block = RowMembers(session.Scene, [above]);
                // Insertion goes after the target's last member. E.g. rows [a, b, c, d], moving b
                // above c: top is 2 and before is d, giving [a, c, b, d]. before is null when no
                // staying row lies above the target.
                var top = rows.FindLastIndex(block.Contains);
                if (top < 0)
                {
                    return;
                }

                before = rows.Skip(top + 1).FirstOrDefault(x => !moving.Contains(x));
            }

            // One session.Do, so the whole move is a single edit.
            session.Do(scene => ShotEdits.MoveBefore(scene, moving, before));
        }

        /// <summary>투명함을 보이는 검무늬.</summary>
        static DrawingBrush MakeChecker()
        {
            // An 8×8 tile of white with grey 4×4 squares at top-left and bottom-right. Absolute
            // viewport units keep the squares 8 px regardless of tile size, and freezing lets one
            // brush be shared by every tile.
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Frozen(Colors.White), null,
                new RectangleGeometry(new Rect(0, 0, 8, 8))));
            group.Children.Add(new GeometryDrawing(Frozen(Color.FromRgb(204, 204, 204)), null,
                Geometry.Parse("M0,0H4V4H0Z M4,4H8V8H4Z")));
            var b = new DrawingBrush(group)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 8, 8),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
            };
            b.Freeze();
            return b;
        }

        void BeginLayerThumbs(ShotScene scene)
        {
            // Only images registered by ThumbTile after this call receive baked pictures.
            _thumbViews.Clear();

            // 손대면 다음 칠함이 새 면을 찾는다
            _thumbLayers = default;

            // 사라진 레이어의 축소판은 버린다
            foreach (var id in _thumbs.Keys.Where(id => id != BaseThumbId && scene.Find(id) == null).ToList())
            {
                _thumbs.Remove(id);
            }
        }

        /// <summary>
        /// The tile is dimmed to 0.45 when every top-level part is hidden, which includes a row
        /// with no top-level parts.
        /// </summary>
        FrameworkElement LayerThumb(ShotScene scene, ShotElement head, IReadOnlyList<ShotElement> parts)
        {
            var frame = ThumbFrame(scene, parts);
            return ThumbTile(head.Id, frame, parts, ThumbExtra(scene, parts),
                parts.Where(p => p.ContainerId == null).All(p => p.Hidden) ? 0.45 : 1);
        }

        /// <summary>한 줄에 든 요소들 — 장면마다 한 번만 묶어 둔다.</summary>
        ShotElement[] ThumbParts(ShotScene scene, string headId)
        {
            // The grouping is rebuilt only when a different scene instance arrives: Keys maps
            // element ids to row keys, and the lookup gathers elements per key.
            if (!ReferenceEquals(_thumbLayers.Scene, scene))
            {
                var groups = ShotLayers.Keys(scene);
                _thumbLayers = (scene, groups, scene.Elements.ToLookup(e => groups[e.Id]));
            }

            // Returns a copy of the row's elements, or an empty array for an unknown head.
            return _thumbLayers.Groups.TryGetValue(headId, out var key)
                ? [.. _thumbLayers.Members[key]]
                : [];
        }

        /// <summary>
        /// For rows, the cached array and the new list match only if they have the same length and
        /// the same instances at each position. Other sources, such as the base image, compare by
        /// reference.
        /// </summary>
        static bool SameSource(object known, object now) => known is ShotElement[] a && now is IReadOnlyList<ShotElement> b
            ? a.Length == b.Count && a.Select((e, i) => ReferenceEquals(e, b[i])).All(x => x)
            : ReferenceEquals(known, now);

        /// <summary>
        /// Extra is a mask and adjustments tuple, so a change to either triggers a rebake through
        /// Equals.
        /// </summary>
        FrameworkElement BaseThumb(ShotScene scene) =>
            ThumbTile(BaseThumbId, scene.Frame, Board.BaseImage, (scene.BaseMask, scene.BaseAdjustments), 1);

        FrameworkElement ThumbTile(string id, Box frame, object source, object extra, double opacity)
        {
            // The inner tile takes the fitted aspect and is centred in a fixed box two pixels
            // larger for its 1 px edge, with the checker showing through transparent areas.
            var (width, height) = ThumbSize(frame);
            var image = new Image
            {
                Stretch = Stretch.Fill,
                Opacity = opacity,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
            _thumbViews[id] = image;
            // A cached picture is shown at once even when stale. A bake is queued only if source,
            // extra or frame changed, or if nothing is cached yet.
            if (_thumbs.TryGetValue(id, out var known))
            {
                image.Source = known.Picture;
                if (!SameSource(known.Source, source) || !Equals(known.Extra, extra) || known.Frame != frame)
                {
                    AskThumb(id);
                }
            }
            else
            {
                AskThumb(id);
            }

            var tile = new Border
            {
                Width = width,
                Height = height,
                Background = ThumbChecker,
                Child = image,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            return new Border
            {
                Width = ThumbBoxWidth + 2,
                Height = ThumbBoxHeight + 2,
                BorderBrush = ThumbEdge,
                BorderThickness = new Thickness(1),
                Child = tile,
                Margin = new Thickness(2, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        static object ThumbExtra(ShotScene scene, IReadOnlyList<ShotElement> parts)
        {
            // Rows without Step elements get null. Otherwise the comma-joined step numbers go into
            // Extra, so renumbering alone marks the thumbnail stale.
            if (!parts.Any(p => p.Kind == ShotKind.Step))
            {
                return null;
            }

            var numbers = ShotGeometry.StepNumbers(scene);
            return string.Join(",", parts.Where(p => p.Kind == ShotKind.Step)
                .Select(p => numbers.GetValueOrDefault(p.Id)));
        }

        /// <summary>면에 들어맞는 축소판의 끼운 크기 — 디스패치 없이 재도 되도록 갈라 둔다.</summary>
        static (double width, double height) ThumbSize(Box frame)
        {
            // Fits the frame inside the box while keeping its aspect. E.g. a 40×30 box and a
            // 1920×1080 frame give ratio min(0.0208, 0.0278), so 40 × Math.Round(22.5) = 40 × 22,
            // since rounding goes to even. Max(1, …) guards zero-sized frames and keeps each side
            // at least 1 px.
            var ratio = Math.Min(ThumbBoxWidth / Math.Max(1, frame.Width),
                ThumbBoxHeight / Math.Max(1, frame.Height));
            return (Math.Max(1, Math.Round(frame.Width * ratio)),
                Math.Max(1, Math.Round(frame.Height * ratio)));
        }

        /// <summary>한 줄의 면 — 겹을 따로 보면 묶기 쪽의 넉넉함을 잡지 못한다.</summary>
        static Box ThumbFrame(ShotScene scene, IReadOnlyList<ShotElement> parts)
        {
            // Outside board scenes every row uses the scene frame. On a board, the frame is the
            // union of each part's paint bounds, so a row's thumbnail frames just its own drawing.
            if (!scene.IsBoard || parts.Count == 0)
            {
                return scene.Frame;
            }

            return parts.Skip(1).Aggregate(ShotGeometry.PaintBounds(parts[0]),
                (box, e) => box.Union(ShotGeometry.PaintBounds(e)));
        }
        void AskThumb(string id)
        {
            // `_thumbScheduled` keeps at most one BakeSomeThumbs pass pending; later requests just
            // join the queue.
            _thumbQueue.Add(id);
            if (_thumbScheduled)
            {
                return;
            }

            _thumbScheduled = true;
            // 한가할 때로 미룬다 — 마우스 입력이 밀리지 않게
            Dispatcher.BeginInvoke(new Action(BakeSomeThumbs), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        void BakeSomeThumbs()
        {
            // Cleared first so the reschedule below can post a new pass.
            _thumbScheduled = false;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Bakes until the queue empties or 8 ms pass. The time check comes before each bake,
            // so a pass bakes at least one thumbnail, and BakeThumb removes its id even when it
            // returns early, so the loop always progresses.
            while (_thumbQueue.Count > 0 && watch.ElapsedMilliseconds < 8)
            {
                BakeThumb(_thumbQueue.First());
            }

            if (_thumbQueue.Count == 0)
            {
                _thumbLayers = default; // 다음 칠함이 새 종이에 그린 면을 찾도록
                return;
            }

            _thumbScheduled = true;
            Dispatcher.BeginInvoke(new Action(BakeSomeThumbs), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>남은 축소판을 지금 다 굽는다.</summary>
        internal void BakeLayerThumbsNow()
        {
            // Drains the queue synchronously. A pass that is already scheduled still runs later
            // and finds an empty queue.
            while (_thumbQueue.Count > 0)
            {
                BakeThumb(_thumbQueue.First());
            }

            _thumbLayers = default;
        }

        void BakeThumb(string id)
        {
            _thumbQueue.Remove(id);
            // Ids with no registered view since the last BeginLayerThumbs are dropped without
            // baking.
            if (_session?.Scene is not { } scene || !_thumbViews.TryGetValue(id, out var view))
            {
                return;
            }

            ThumbEntry entry;
            if (id == BaseThumbId)
            {
                if (Board.BaseImage is not { } image)
                {
                    return; // 부를 때까지는 빈자리
                }

                // Stores the exact source, extra and frame used, so ThumbTile can tell later
                // whether this picture is still current.
                entry = new ThumbEntry(image, (scene.BaseMask, scene.BaseAdjustments), scene.Frame,
                    BakeThumbPicture(scene, scene.Frame,
                        (dc, _) => ShotPainter.DrawBase(dc, image, scene)));
            }
            else
            {
                var parts = ThumbParts(scene, id);
                if (parts.Length == 0)
                {
                    return; // 사라진 줄
                }

                var frame = ThumbFrame(scene, parts);
                entry = new ThumbEntry(parts, ThumbExtra(scene, parts), frame,
                    BakeThumbPicture(scene, frame, (dc, context) =>
                    {
                        foreach (var element in parts)
                        {
                            PaintThumbLayer(dc, element, context);
                        }
                    }));
            }

            _thumbs[id] = entry;
            view.Source = entry.Picture;
        }

        /// <summary>선택·눈금의 치장이 없는 그림 — Lock 도 그대로.</summary>
        static void PaintThumbLayer(DrawingContext dc, ShotElement element, PaintContext context)
        {
            // Mosaics are drawn as a block with the ThumbMosaic brush rather than through the
            // normal painter.
            if (element.Kind == ShotKind.Mosaic)
            {
                ShotPainter.DrawBlock(dc, element, ThumbMosaic);
                return;
            }

            // Hidden elements are drawn as a visible copy, so the thumbnail still shows their
            // content; the row's opacity shows the hidden state instead.
            ShotPainter.Draw(dc, element.Hidden ? element with { Hidden = false } : element, context);
        }

        /// <summary>축소판 크기의 두 배로 그려 굳힌 그림.</summary>
        BitmapSource BakeThumbPicture(ShotScene scene, Box frame,
            Action<DrawingContext, PaintContext> paint)
        {
            // Renders at twice the fitted size, so the Fant-scaled image stays sharp.
            var (width, height) = ThumbSize(frame);
            var w = (int)(width * 2);
            var h = (int)(height * 2);
            var zoom = Math.Min(w / Math.Max(1, frame.Width), h / Math.Max(1, frame.Height));
            var context = new PaintContext(null, scene) { Zoom = zoom, Decoded = OnThumbDecoded };
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.Fant);
            using (var dc = visual.RenderOpen())
            {
                // Pushed transforms apply to drawing coordinates in reverse order: translate, then
                // scale. E.g. frame at (100, 50) with zoom 0.1 maps (100, 50) to (0, 0) and (200,
                // 50) to (10, 0).
                dc.PushTransform(new ScaleTransform(zoom, zoom));
                dc.PushTransform(new TranslateTransform(-frame.X, -frame.Y));
                paint(dc, context);
            }

            // At 96 DPI one pixel equals one device-independent unit; freezing lets the bitmap be
            // shared and cached.
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        void OnThumbDecoded(string file, int level, BitmapSource image)
        {
            // A failed decode (null image) triggers no rebake.
            if (image == null)
            {
                return;
            }

            // Posted to the dispatcher at Background priority; the scene is read again when the
            // action runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_session?.Scene is not { } scene)
                {
                    return;
                }

                // 들어 있는 줄만 다시 세운다
                var groups = ShotLayers.Keys(scene);
                // Collects the row keys whose elements use the decoded file, so only thumbnails of
                // those rows are asked again.
                var using_ = scene.Elements.Where(e => e.FileId == file)
                    .Select(e => groups[e.Id]).ToHashSet();
                foreach (var id in _thumbViews.Keys.ToList())
                {
                    if (groups.TryGetValue(id, out var key) && using_.Contains(key))
                    {
                        AskThumb(id);
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
