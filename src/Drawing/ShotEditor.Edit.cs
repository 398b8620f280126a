/*
 * Selection-level and pixel-level editing for ShotEditor: clipboard copy, cut and paste,
 * duplicate, delete, reorder and flip, area operations (erase, fill, stroke, layer via copy or
 * cut), document and board-image cropping, and the save frame. Scene changes go through Session.Do
 * with a function from the old scene to a new one. Image pixels live as PNG ShotImageFile entries
 * in scene.Files referenced by FileId, and Pruned drops files that no element uses after a
 * replacement. AreaTargets decides whether area work acts on the base image or on chosen unlocked
 * image layers, while CommitText runs first where pending text must be included.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX.Shot;

/// <summary>ShotEditor · 고른 것과 영역의 편집, 클립보드, 자르기, 틀</summary>
public partial class ShotEditor
{
    /// <summary>
    /// Custom clipboard format carrying the elements as JSON next to the rendered PNG;
    /// PasteClipboard checks it before any image data.
    /// </summary>
    const string ClipFormat = "AXI.Shot.Elements";
    /// <summary>
    /// Pixel limit per side for decoded images and for pictures cut from an area.
    /// </summary>
    const int MaxSide = 16384;
    /// <summary>
    /// Crop box in scene coordinates; SetCrop stores it only after clipping, and only when the
    /// result is at least 1×1, otherwise it is null.
    /// </summary>
    Box? _crop;
    /// <summary>보드에서 자르는 그림 요소 · null 이면 문서 자르기</summary>
    string? _cropImage;

    public bool HasArea => _area != null;
    /// <summary>마지막으로 잘라 낸 자리 · ApplyCrop 이 보기를 옮길 때 쓴다</summary>
    public Box? CropSource { get; private set; }
    /// <summary>
    /// Only image documents can apply a crop, and they need either a crop box of at least 1×1 or an
    /// area, whose rounded bounds RenderCrop then uses.
    /// </summary>
    public bool CanApplyCrop => Session?.Scene is { IsBoard: false } && (_crop is { Width: >= 1, Height: >= 1 } || HasArea);
    public bool ImageCropping => Tool == ShotTool.Crop;
    /// <summary>그림 문서라 저장 틀이 있다</summary>
    public bool FrameActive => Session?.Scene is { IsBoard: false, BaseWidth: > 0 };
    /// <summary>
    /// Also true when there is no session.
    /// </summary>
    public bool FrameIsOriginal => Session?.Scene is not { } s || s.Frame == BaseBox(s);

    public static ShotImageFile? PrepareImage(byte[] png, out string problem)
    {
        // Left as an empty string on success; on failure it holds the message that PlaceImage
        // shows.
        problem = "";
        try
        {
            var image = ShotPainter.DecodePng(png);
            if (image.PixelWidth > MaxSide || image.PixelHeight > MaxSide) { problem = $"그림이 너무 큽니다 · 한 변 {MaxSide}px 까지"; return null; }
            // Bytes that are already PNG are kept unchanged; other formats are re-encoded from the
            // decoded bitmap, so the scene stores PNG data in both cases.
            var bytes = PngChunks.IsPng(png) ? png : ShotPainter.EncodePng(image);
            return ShotImageFile.Create(bytes, "image/png", image.PixelWidth, image.PixelHeight);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            problem = "그림을 읽지 못했습니다";
            return null;
        }
    }

    /// <summary>끌어 놓거나 붙인 데이터 속의 그림들 · PNG 바이트로</summary>
    public static IReadOnlyList<byte[]> ImagesIn(IDataObject? data)
    {
        if (data is null) return [];
        try
        {
            // At most one image is returned. The raw "PNG" stream is tried before the generic
            // bitmap format, and the listed clipboard errors give an empty list.
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png) return [png.ToArray()];
            if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bitmap) return [ShotPainter.EncodePng(bitmap)];
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or OutOfMemoryException or NotSupportedException) { }
        return [];
    }

    public void CopyImage()
    {
        if (Session is not { } s) return;
        CommitText();
        // On a board, the copy is cropped to the union of visible elements' paint bounds plus 16
        // on each side. With no visible elements, the aggregate stays null and the scene is
        // rendered unchanged.
        var scene = s.Scene.IsBoard && s.Scene.Elements.Where(e => !e.Hidden).Select(ShotGeometry.PaintBounds).Aggregate((Box?)null, (a, b) => a?.Union(b) ?? b) is { } all ? s.Scene with { Crop = all.Inflate(16) } : s.Scene;
        var picture = ShotPainter.Render(scene, s.Scene.IsBoard ? null : _canvas.BaseImage);
        if (ToClipboard(picture, null)) Notice?.Invoke($"클립보드에 복사 · {picture.PixelWidth}×{picture.PixelHeight}");
    }

    /// <summary>고른 도형(영역이 있으면 그 자리의 그림)을 클립보드로</summary>
    public void CopySelection()
    {
        if (Session is not { } s) return;
        CommitText();
        if (HasArea)
        {
            // Copying an area puts only a picture on the clipboard, with no element JSON.
            if (AreaPicture() is { } cut && ToClipboard(cut.Picture, null)) Notice?.Invoke("영역을 복사했습니다");
            return;
        }
        var picked = Expanded(s);
        // With nothing selected, Copy falls back to copying the whole image.
        if (picked.Count == 0) { CopyImage(); return; }
        // Image files used by the copied elements travel with them, one per id, so a paste into
        // another scene can restore them.
        var files = picked.Select(s.Scene.FileOf).OfType<ShotImageFile>().DistinctBy(f => f.Id).ToArray();
        // The clipboard picture shows only the copied elements, cropped to their bounds plus 4,
        // with no background and, because the base size is 0, no base image.
        var scene = s.Scene with { Elements = [.. picked], Crop = picked.Select(ShotGeometry.PaintBounds).Aggregate((a, b) => a.Union(b)).Inflate(4), Background = null, BaseWidth = 0, BaseHeight = 0 };
        var json = JsonSerializer.Serialize(new Clip([.. picked], files), ShotJson.Options);
        if (ToClipboard(ShotPainter.Render(scene), json)) Notice?.Invoke($"복사 · {picked.Count}개");
    }

    public void CutSelection()
    {
        CopySelection();
        // Deleting skips locked elements, so a cut can leave locked ones in place after copying
        // them.
        if (HasArea) DeleteArea(); else DeleteSelection();
    }

    /// <summary>붙이기 · 우리 도형이면 도형으로, 그림이면 그림 레이어로, 웹 주소면 카드로</summary>
    public void PasteClipboard()
    {
        if (Session is not { } s) return;
        CommitText();
        try
        {
            var data = Clipboard.GetDataObject();
            // Own elements come first, then image data, then an http or https address. Clipboard
            // or JSON errors fall through to the "nothing to paste" notice.
            if (data?.GetDataPresent(ClipFormat) == true && data.GetData(ClipFormat) is string json && JsonSerializer.Deserialize<Clip>(json, ShotJson.Options) is { } clip)
            {
                PasteElements(clip);
                return;
            }
            var images = ImagesIn(data);
            if (images.Count > 0)
            {
                PlaceImage(images[0], ViewCenter);
                return;
            }
            if (Clipboard.ContainsText() && Uri.TryCreate(Clipboard.GetText().Trim(), UriKind.Absolute, out var url) && url.Scheme.StartsWith("http", StringComparison.Ordinal))
            {
                PlaceWeb(ViewCenter);
                return;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or JsonException) { }
        Notice?.Invoke("붙일 것이 클립보드에 없습니다");
    }

    public void DuplicateSelection()
    {
        if (Session is not { } s) return;
        var picked = Expanded(s);
        if (picked.Count == 0) return;
        // An offset of 16/Zoom places the copy 16 screen pixels away at any zoom. The clip carries
        // no files because the images are already in this scene.
        PasteElements(new Clip([.. picked], []), 16 / Zoom);
    }

    public void DeleteSelection()
    {
        if (HasArea) { DeleteArea(); return; }
        if (Session is not { Selection.Count: > 0 } s) return;
        // Children of selected containers are included through Expanded, and locked elements are
        // skipped.
        var picked = Expanded(s).Where(e => !e.Locked).Select(e => e.Id).ToList();
        if (picked.Count == 0) { Notice?.Invoke("잠긴 도형은 지우지 않습니다"); return; }
        s.Do(scene => ShotEdits.Remove(scene, picked), ShotCapture.Step, []);
        SelectionChanged?.Invoke();
    }

    public void Duplicate() => DuplicateSelection();
    public void Delete() { if (HasArea) DeleteArea(); else DeleteSelection(); }
    public void Group() { Session?.GroupLayers(); SelectionChanged?.Invoke(); }
    public void Ungroup() { Session?.UngroupLayers(); SelectionChanged?.Invoke(); }

    public void ToggleLock()
    {
        if (Session is not { Selection.Count: > 0 } s) return;
        s.Do(scene => ShotEdits.ToggleLock(scene, s.Selection));
        SelectionChanged?.Invoke();
    }

    /// <summary>새 레이어 자리 · 다음에 그리는 것이 고른 레이어 바로 위에 들어간다</summary>
    public void NewLayer()
    {
        if (Session is not { } s) return;
        var keys = ShotLayers.Keys(s.Scene);
        var top = s.Scene.Elements.LastOrDefault(e => s.Selection.Contains(e.Id));
        // The slot is keyed to the topmost selected element, which is last in scene order, or null
        // when nothing is selected; the selection is then cleared.
        s.NewLayer = new LayerSlot(top is null ? null : keys[top.Id]);
        s.Select([]);
        Notice?.Invoke("새 레이어 · 다음에 그리는 것이 이 자리에 들어갑니다");
        SelectionChanged?.Invoke();
    }

    public void PickBaseLayer()
    {
        // An empty set, unlike null, makes AreaTargets aim at the base image. An existing area is
        // kept; the selection is cleared only when there is no area.
        CurrentLayers = new HashSet<string>();
        if (!HasArea) Session?.Select([]);
        SelectionChanged?.Invoke();
    }

    public void SetCurrentLayers(IEnumerable<string> ids)
    {
        CurrentLayers = ids.ToHashSet();
        SelectionChanged?.Invoke();
    }

    public void KeepSelection()
    {
        // Null makes area operations follow the element selection again.
        CurrentLayers = null;
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Moves before the lowest unselected element. If everything is selected, the target is null,
    /// which BringToFront also uses.
    /// </summary>
    public void SendToBack() => Reorder(s => s.Scene.Elements.FirstOrDefault(e => !Picked(s, e))?.Id);
    public void BringToFront() => Reorder(_ => null);

    public void SendBackward() => Reorder(s =>
    {
        var list = s.Scene.Elements;
        // Target is the nearest top-level element below the lowest selected one, so the selection
        // steps below it. If there is none, the first unselected element is used.
        var first = list.IndexOf(list.First(e => s.Selection.Contains(e.Id)));
        return list.Take(first).LastOrDefault(e => e.ContainerId is null)?.Id ?? list.FirstOrDefault(e => !Picked(s, e))?.Id;
    });

    public void BringForward() => Reorder(s =>
    {
        var rest = s.Scene.Elements.Where(e => !s.Selection.Contains(e.Id)).ToList();
        var last = s.Scene.Elements.IndexOf(s.Scene.Elements.Last(e => s.Selection.Contains(e.Id)));
        // Finds the first top-level element above the highest selected one. Among unselected
        // elements, the next one after it that is not its child becomes the target, so the
        // selection lands just above that element and its contents; null moves the selection to
        // the front.
        var above = s.Scene.Elements.Skip(last + 1).FirstOrDefault(e => e.ContainerId is null);
        return above is null ? null : rest.SkipWhile(e => e.Id != above.Id).Skip(1).FirstOrDefault(e => e.ContainerId != above.Id)?.Id;
    });

    /// <summary>고른 것을 뒤집는다 · 고른 것들의 테두리 가운데를 축으로</summary>
    public void FlipSelection(Flip flip)
    {
        if (Session is not { Selection.Count: > 0 } s) return;
        var picked = Expanded(s);
        // The mirror axis is the centre of the selection's bounds; the element list is non-empty
        // here because Selection.Count > 0 was checked.
        var c = ShotPick.BoundsOf(picked)!.Value.Center;
        var h = flip == Flip.Horizontal;
        Vec2 Mirror(Vec2 p) => h ? new(2 * c.X - p.X, p.Y) : new(p.X, 2 * c.Y - p.Y);
        var files = new List<ShotImageFile>();
        var flipped = picked.Where(e => !e.Locked).Select(e =>
        {
            var next = e with
            {
                X = h ? 2 * c.X - e.X - e.Width : e.X, Y = h ? e.Y : 2 * c.Y - e.Y - e.Height,
                Rotation = -e.Rotation + (!h && e.Kind == ShotKind.Triangle ? 180 : 0),
                Points = e.Points.IsDefaultOrEmpty ? e.Points : [.. e.Points.Select(Mirror)],
            };
            // Image elements also get a new mirrored PNG of the same size, and the old file is
            // pruned once nothing uses it.
            if (e.Kind != ShotKind.Image || s.Scene.FileOf(e) is not { } file) return next.Touched();
            var bitmap = new TransformedBitmap(ShotPainter.DecodePng(file.Bytes), new ScaleTransform(h ? -1 : 1, h ? 1 : -1));
            var made = ShotImageFile.Create(ShotPainter.EncodePng(bitmap), "image/png", file.Width, file.Height);
            files.Add(made);
            return next.Touched() with { FileId = made.Id };
        }).ToList();
        s.Do(scene => Pruned(ShotEdits.Replace(scene with { Files = scene.Files.SetItems(files.Select(f => KeyValuePair.Create(f.Id, f))) }, flipped)));
    }

    /// <summary>모두 고르기 · 영역 도구면 틀 전체를 영역으로</summary>
    public void SelectAll()
    {
        if (Session is not { } s) return;
        // With an area tool active, Select All makes the whole frame the new area instead of
        // selecting elements.
        if (Tool is ShotTool.Marquee or ShotTool.Lasso) { SetArea(new RectangleGeometry(ShotPainter.ToRect(s.Scene.Frame)), AreaMode.New); return; }
        // Only visible, unlocked, top-level elements are selected.
        Select(s.Scene.Elements.Where(e => !e.Hidden && !e.Locked && e.ContainerId is null).Select(e => e.Id));
    }

    public void SelectNone()
    {
        // The area is kept in _lastArea before clearing, which Reselect restores.
        if (HasArea) _lastArea = _area;
        _area = null;
        CurrentLayers = null;
        _canvas.InvalidateVisual();
        Select([]);
    }

    public void Reselect()
    {
        if (_lastArea is { } last) SetArea(last, AreaMode.New);
    }

    /// <summary>영역 뒤집기 · 영역이 없으면 고르지 않은 도형을 고른다</summary>
    public void InverseSelection()
    {
        if (Session is not { } s) return;
        // The inverse area is the frame minus the current area.
        if (HasArea) SetArea(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(ShotPainter.ToRect(s.Scene.Frame)), _area), AreaMode.New);
        else Select(s.Scene.Elements.Where(e => !e.Hidden && e.ContainerId is null && !s.Selection.Contains(e.Id)).Select(e => e.Id));
    }

    /// <summary>영역 안의 픽셀을 지운다 · 바탕은 마스크로, 그림 레이어는 새 그림으로</summary>
    public void DeleteArea()
    {
        if (Session is not { } s || _area is not { } area) return;
        var (useBase, images) = AreaTargets(s);
        s.Do(scene =>
        {
            // The base image is erased through its mask, and only in image documents; chosen image
            // layers get new PNGs.
            if (useBase && !scene.IsBoard) scene = scene with { BaseMask = ErasedMask(scene, area) };
            return ErasedImages(scene, images, area);
        });
    }

    public void FillArea() => FillWith(ForegroundColor);

    /// <summary>영역의 테두리를 전경색 선 굵기로 긋는다</summary>
    public void StrokeArea()
    {
        if (_area is not { } area) return;
        // Dividing the screen stroke width by Zoom keeps the line the same on-screen thickness.
        // The widened outline sets the picture bounds so the half of the stroke outside the area
        // edge is not clipped.
        var width = StrokeScreen / Zoom;
        var pen = new Pen(new SolidColorBrush(ShotPainter.ToColor(ForegroundColor)), width);
        AddPicture(area.GetWidenedPathGeometry(pen), dc => dc.DrawGeometry(null, pen, area), "외곽선");
    }

    public void LayerViaCopy() => LayerViaPixels(false);
    public void LayerViaCut() => LayerViaPixels(true);

    public void ToggleCrop()
    {
        if (Tool == ShotTool.Crop) { EndImageCrop(); PickTool(ShotTool.Move); return; }
        if (Session?.Scene is { IsBoard: true }) { Notice?.Invoke("보드는 자르지 않습니다 · 내보내기를 쓰세요"); return; }
        PickTool(ShotTool.Crop);
        // An existing area becomes the starting crop box, rounded outward.
        if (HasArea) SetCrop(RoundBox(_area!.Bounds));
        Notice?.Invoke("자르기 · 끌어서 자리를 정하고 Enter · 이름_crop.png 새 파일로");
    }

    public void EndImageCrop()
    {
        _crop = null;
        _cropImage = null;
        if (Session is { } s) s.Image = ImageCrop.State.None;
        _canvas.InvalidateVisual();
    }

    /// <summary>자를 자리의 그림 · 바탕과 도형을 함께 · 자리는 CropSource 에 남긴다</summary>
    public BitmapSource? RenderCrop()
    {
        if (Session is not { Scene.IsBoard: false } s) return null;
        // Uses the crop box, or else the rounded bounds of the area, and records the box in
        // CropSource for ApplyCrop.
        var box = _crop ?? (_area is { } a ? RoundBox(a.Bounds) : null);
        if (box is not { Width: >= 1, Height: >= 1 } b) return null;
        CommitText();
        CropSource = b;
        return ShotPainter.Render(s.Scene with { Crop = b }, _canvas.BaseImage);
    }

    public void ClearCropSource()
    {
        CropSource = null;
        EndImageCrop();
        if (Tool == ShotTool.Crop) PickTool(ShotTool.Move);
    }

    public void FitFrameToImages() => FitFrame(e => e.Kind == ShotKind.Image);
    public void FitFrameToContent() => FitFrame(_ => true);

    public void ResetFrame()
    {
        if (Session is { Scene.IsBoard: false } s) s.Do(scene => scene with { Frame = BaseBox(scene) });
    }

    void FitFrame(Func<ShotElement, bool> counts)
    {
        if (Session is not { Scene.IsBoard: false } s) return;
        s.Do(scene =>
        {
            // Starting the union from the base box means the frame can only grow beyond the base
            // image. The result is rounded outward to whole units.
            var all = scene.Elements.Where(e => !e.Hidden && counts(e)).Select(ShotGeometry.PaintBounds).Aggregate(BaseBox(scene), (a, b) => a.Union(b));
            return scene with { Frame = RoundBox(ShotPainter.ToRect(all)) };
        });
    }

    void SetCrop(Box box)
    {
        if (Session is not { } s) return;
        // When cropping a board image, the crop is limited to that image's bounds, otherwise to
        // the frame. For example, a frame (0,0,100,100) and a box (-10,20,50,200) give
        // (0,20,40,80).
        var limit = s.Scene.Find(_cropImage) is { } image ? ShotGeometry.Bounds(image) : s.Scene.Frame;
        var x0 = Math.Max(limit.X, box.X);
        var y0 = Math.Max(limit.Y, box.Y);
        var cut = RoundBox(new Rect(x0, y0, Math.Max(0, Math.Min(limit.Right, box.Right) - x0), Math.Max(0, Math.Min(limit.Bottom, box.Bottom) - y0)));
        _crop = cut.Width >= 1 && cut.Height >= 1 ? cut : null;
        s.Image = _crop is null || _cropImage != null ? ImageCrop.State.None : ImageCrop.State.Proposed;   // 메뉴의 Apply Crop 은 문서 자르기(새 파일)만 · 보드 그림은 Enter
        if (_crop is { } c) Notice?.Invoke($"자르기 · {c.Width:0} × {c.Height:0} · Enter 로 " + (_cropImage is null ? "새 파일" : "그림 자르기"));
        _canvas.InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>보드의 그림 하나를 자르기 시작한다(두 번 누르기) · 끌어서 자리를 정하고 Enter</summary>
    void CropImage(ShotElement image)
    {
        PickTool(ShotTool.Crop);
        _cropImage = image.Id;
        // The starting crop box is the image's whole bounds.
        SetCrop(ShotGeometry.Bounds(image));
    }

    /// <summary>자를 자리만 남긴 새 그림으로 그림 요소를 바꾼다</summary>
    void ApplyImageCrop()
    {
        if (Session is { } s && s.Scene.Find(_cropImage) is { Width: > 0, Height: > 0 } e && s.Scene.FileOf(e) is { } file && _crop is { } c)
        {
            var bitmap = ShotPainter.DecodePng(file.Bytes);
            // Scale from scene units to bitmap pixels. For an element 200 wide backed by 400 px,
            // sx is 2, so a crop starting 10 units in begins at pixel 20. The clamps keep the
            // rectangle inside the bitmap and at least 1 px.
            double sx = bitmap.PixelWidth / e.Width, sy = bitmap.PixelHeight / e.Height;
            int x = Math.Clamp((int)Math.Round((c.X - e.X) * sx), 0, bitmap.PixelWidth - 1), y = Math.Clamp((int)Math.Round((c.Y - e.Y) * sy), 0, bitmap.PixelHeight - 1);
            var cut = new CroppedBitmap(bitmap, new Int32Rect(x, y, Math.Clamp((int)Math.Round(c.Width * sx), 1, bitmap.PixelWidth - x), Math.Clamp((int)Math.Round(c.Height * sy), 1, bitmap.PixelHeight - y)));
            var made = ShotImageFile.Create(ShotPainter.EncodePng(cut), "image/png", cut.PixelWidth, cut.PixelHeight);
            // The element is moved and resized to the crop box and points at the new file; Pruned
            // drops the old file when it is unused.
            s.Do(scene => Pruned(ShotEdits.Replace(scene with { Files = scene.Files.SetItem(made.Id, made) },
                [e.Touched() with { FileId = made.Id, X = c.X, Y = c.Y, Width = c.Width, Height = c.Height }])));
        }
        // Runs even when the guard above fails, so the crop state and tool are always reset.
        EndImageCrop();
        PickTool(ShotTool.Move);
    }

    /// <summary>틀 도구 · 그림은 저장 틀을 그 자리로, 보드는 틀 요소를 놓는다</summary>
    void SetFrame(Box box)
    {
        if (Session is not { } s) return;
        // A board gets a transparent Frame element instead of a save frame.
        if (s.Scene.IsBoard) { Add(new ShotElement { Id = "", Kind = ShotKind.Frame, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Style = Defaults with { Fill = ShotColor.Transparent } }, true); return; }
        s.Do(scene => scene with { Frame = RoundBox(ShotPainter.ToRect(box)) });
        Notice?.Invoke($"저장 틀 · {Math.Round(box.Width)} × {Math.Round(box.Height)}");
    }

    /// <summary>영역을 고친다 · 영역 방식(Shift 더하기 · Alt 빼기 · 둘 다 겹치기)대로 합친다</summary>
    void SetArea(Geometry? made, AreaMode? mode = null)
    {
        // An explicit mode wins. Otherwise Shift+Alt intersects, Shift adds, Alt subtracts, and
        // plain input uses AreaOption.
        var how = mode ?? (Keyboard.Modifiers == (ModifierKeys.Shift | ModifierKeys.Alt) ? AreaMode.Intersect
            : Keyboard.Modifiers == ModifierKeys.Shift ? AreaMode.Add : Keyboard.Modifiers == ModifierKeys.Alt ? AreaMode.Subtract : AreaOption);
        // A null geometry clears the selection only in New mode; the combining modes leave the
        // area as it was.
        if (made is null) { if (how == AreaMode.New) SelectNone(); return; }
        var next = how == AreaMode.New || _area is null ? made : Geometry.Combine(_area, made, how switch
        {
            AreaMode.Add => GeometryCombineMode.Union,
            AreaMode.Subtract => GeometryCombineMode.Exclude,
            _ => GeometryCombineMode.Intersect,
        }, null);
        next.Freeze();
        // An empty result clears the area, and only a non-empty area replaces _lastArea.
        _area = next.Bounds.IsEmpty ? null : next;
        if (_area != null) _lastArea = _area;
        _canvas.InvalidateVisual();
        if (_area is { } a) Notice?.Invoke($"영역 · {a.Bounds.Width:0} × {a.Bounds.Height:0} · Ctrl+J 레이어 복사 · Delete 지우기 · Alt+Delete 채우기");
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Builds a closed filled polygon through the points; points[0] means at least one point is
    /// required.
    /// </summary>
    static Geometry Lasso(IReadOnlyList<Vec2> points)
        => new PathGeometry([new PathFigure(ShotPainter.ToPoint(points[0]), [new PolyLineSegment(points.Skip(1).Select(ShotPainter.ToPoint), true)], true)]);

    /// <summary>채우기 · 영역이 있으면 영역을, 고른 도형이 있으면 그 채우기를</summary>
    void FillWith(ShotColor color)
    {
        if (Session is not { } s) return;
        // Filling an area adds a new image layer and leaves existing elements untouched.
        if (_area is { } area) { AddPicture(area, dc => dc.DrawGeometry(new SolidColorBrush(ShotPainter.ToColor(color)), null, area), "채우기"); return; }
        if (s.Selection.Count > 0)
        {
            // Applies a solid fill to selected shapes, skipping line-like kinds and images.
            s.Do(scene => ShotEdits.Restyle(scene, s.Selection, st => st with { Fill = color, FillStyle = ShotFillStyle.Solid }, e => e.Kind is not (ShotKind.Line or ShotKind.Arrow or ShotKind.Pencil or ShotKind.Draw or ShotKind.Highlighter or ShotKind.Image)));
            return;
        }
        Notice?.Invoke("채울 영역(M)이나 도형을 먼저 고르세요");
    }

    void LayerViaPixels(bool cut)
    {
        // The picture is cut before the scene changes, so it holds the pixels from before any
        // erase.
        if (Session is not { } s || AreaPicture() is not { } made) return;
        var (useBase, images) = AreaTargets(s);
        var area = _area!;
        s.Do(scene =>
        {
            if (cut && useBase && !scene.IsBoard) scene = scene with { BaseMask = ErasedMask(scene, area) };
            if (cut) scene = ErasedImages(scene, images, area);
            return ShotEdits.AddImage(scene, made.File, made.Box).Scene;
        });
        // The new layer is read as the last element.
        var id = s.Scene.Elements[^1].Id;
        SelectNone();
        Select([id]);
        Notice?.Invoke(cut ? "레이어 자르기 · 영역을 새 레이어로 옮겼습니다" : "레이어 복사 · 영역을 새 레이어로 떴습니다");
    }

    /// <summary>영역 작업의 대상 · 바탕인지, 어느 그림 레이어인지</summary>
    (bool Base, List<ShotElement> Images) AreaTargets(ShotSession s)
    {
        // CurrentLayers overrides the selection. The base is targeted only when the id set is
        // empty, and only unlocked image elements are rewritten.
        var ids = CurrentLayers ?? s.Selection;
        var images = s.Scene.Elements.Where(e => ids.Contains(e.Id) && e.Kind == ShotKind.Image && !e.Locked).ToList();
        return (ids.Count == 0, images);
    }

    /// <summary>영역 자리의 대상 그림(바탕 또는 고른 레이어)을 떠 낸다</summary>
    (BitmapSource Picture, ShotImageFile File, Box Box)? AreaPicture()
    {
        if (Session is not { } s || _area is not { } area) return null;
        var (useBase, images) = AreaTargets(s);
        var picked = (CurrentLayers ?? s.Selection).ToHashSet();
        // Every picked element is drawn into the picture, whatever its kind or lock state, on top
        // of the base when the base is a target.
        var shown = s.Scene with { Elements = [.. s.Scene.Elements.Where(e => picked.Contains(e.Id))] };
        return Picture(area, dc =>
        {
            if (useBase && _canvas.BaseImage is { } image && !s.Scene.IsBoard) ShotPainter.DrawBase(dc, image, s.Scene);
            var context = new PaintContext(_canvas.BaseImage, s.Scene);
            foreach (var e in shown.Elements) ShotPainter.Draw(dc, e, context);
        });
    }

    /// <summary>area 모양으로 잘라 그린 그림을 새 그림 레이어로 넣는다</summary>
    void AddPicture(Geometry area, Action<DrawingContext> paint, string what)
    {
        if (Session is not { } s || Picture(area, paint) is not { } made) return;
        s.Do(scene => ShotEdits.AddImage(scene, made.File, made.Box).Scene);
        Select([s.Scene.Elements[^1].Id]);
        Notice?.Invoke(what + " · 새 레이어");
    }

    static (BitmapSource Picture, ShotImageFile File, Box Box)? Picture(Geometry area, Action<DrawingContext> paint)
    {
        // Rounded outward; pictures smaller than 1 px or larger than MaxSide on a side return
        // null.
        var box = RoundBox(area.Bounds);
        if (box.Width < 1 || box.Height < 1 || box.Width > MaxSide || box.Height > MaxSide) return null;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The translation makes the box's top-left the bitmap origin, and the clip leaves
            // pixels outside the area transparent.
            dc.PushTransform(new TranslateTransform(-box.X, -box.Y));
            dc.PushClip(area);
            paint(dc);
        }
        // At 96 dpi, one bitmap pixel equals one scene unit.
        var bitmap = new RenderTargetBitmap((int)box.Width, (int)box.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        var png = ShotPainter.EncodePng(bitmap);
        return (bitmap, ShotImageFile.Create(png, "image/png", bitmap.PixelWidth, bitmap.PixelHeight), box);
    }

    /// <summary>바탕 마스크에서 area 를 뺀 새 마스크</summary>
    static ShotImageFile ErasedMask(ShotScene scene, Geometry area)
    {
        var full = new Rect(0, 0, scene.BaseWidth, scene.BaseHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Drawing through a clip that excludes the area leaves the area transparent. The old
            // mask is redrawn, or white when there is none, so earlier erasures stay.
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), area));
            if (scene.BaseMask is { } old) dc.DrawImage(ShotPainter.DecodePng(old.Bytes), full);
            else dc.DrawRectangle(Brushes.White, null, full);
        }
        var bitmap = new RenderTargetBitmap(scene.BaseWidth, scene.BaseHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return ShotImageFile.Create(ShotPainter.EncodePng(bitmap), "image/png", scene.BaseWidth, scene.BaseHeight);
    }

    /// <summary>그림 레이어들에서 area 자리를 지운 새 그림으로 바꾼다</summary>
    static ShotScene ErasedImages(ShotScene scene, List<ShotElement> images, Geometry area)
    {
        foreach (var e in images)
        {
            if (scene.FileOf(e) is not { } file || e.Width <= 0 || e.Height <= 0) continue;
            var keep = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(e.X, e.Y, e.Width, e.Height)), area)
            {
                // Maps scene coordinates onto the file's pixels. For an element at X 50 and 100
                // wide backed by 200 px, scene x 60 becomes pixel (60 − 50) × 2 = 20.
                Transform = new MatrixTransform(file.Width / e.Width, 0, 0, file.Height / e.Height, -e.X * file.Width / e.Width, -e.Y * file.Height / e.Height),
            };
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushClip(keep);
                dc.DrawImage(ShotPainter.DecodePng(file.Bytes), new Rect(0, 0, file.Width, file.Height));
            }
            var bitmap = new RenderTargetBitmap(file.Width, file.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var made = ShotImageFile.Create(ShotPainter.EncodePng(bitmap), "image/png", file.Width, file.Height);
            scene = ShotEdits.Replace(scene with { Files = scene.Files.SetItem(made.Id, made) }, [e.Touched() with { FileId = made.Id }]);
        }
        // Unused files are pruned once, after every layer has been replaced.
        return Pruned(scene);
    }

    /// <summary>복사해 둔 도형을 새 id 로 넣고 고른다 · 담긴 것과 묶음도 새 것으로</summary>
    void PasteElements(Clip clip, double offset = 16)
    {
        if (Session is not { } s) return;
        List<string> made = [];
        s.Do(scene =>
        {
            var map = new Dictionary<string, string>();
            // TakeId returns the updated scene and a fresh id; map records old id → new id for
            // containers.
            foreach (var e in clip.Elements) (scene, map[e.Id]) = scene.TakeId();
            var groups = clip.Elements.SelectMany(e => e.GroupIds).Distinct().ToDictionary(g => g, _ => "");
            // Each distinct old group id gets one new "g"+NextGroup id, so pasted groups do not
            // join existing ones.
            foreach (var g in groups.Keys.ToList()) { groups[g] = "g" + scene.NextGroup; scene = scene with { NextGroup = scene.NextGroup + 1 }; }
            // Copies are shifted, unlocked and taken out of their layer. A container id is
            // remapped to its copied container, or becomes null when that container was not in the
            // clip.
            var copies = clip.Elements.Select(e => Moved(e, offset, offset) with
            {
                Id = map[e.Id], Layer = null, Locked = false,
                ContainerId = e.ContainerId is { } c ? map.GetValueOrDefault(c) : null,
                GroupIds = [.. e.GroupIds.Select(g => groups[g])],
            }).ToList();
            // Only top-level copies are selected; their contents follow through Picked.
            made = [.. copies.Where(c => c.ContainerId is null).Select(c => c.Id)];
            return scene with
            {
                Files = scene.Files.SetItems(clip.Files.Select(f => KeyValuePair.Create(f.Id, f))),
                Elements = scene.Elements.AddRange(copies),
            };
        });
        Select(made);
        if (ShotSession.AutoFrame && clip.Elements.Any(e => e.Kind == ShotKind.Image)) FitFrameToImages();
    }

    /// <summary>끌어다 놓은 그림 파일(없으면 그림 데이터)을 놓은 자리에 그림 레이어로</summary>
    void OnDrop(object sender, DragEventArgs e)
    {
        var at = _canvas.ToScene(e.GetPosition(_canvas));
        try
        {
            // Dropped files are read as raw bytes and go through PrepareImage; with no file list,
            // image data from the drop is used.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            foreach (var png in files?.Select(File.ReadAllBytes) ?? ImagesIn(e.Data)) PlaceImage(png, at);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notice?.Invoke("그림을 읽지 못했습니다 · " + ex.Message); }
        e.Handled = true;
    }

    void PlaceImageFile(Vec2 at)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|모든 파일|*.*", Title = "놓을 그림" };
        if (dialog.ShowDialog() != true) return;
        try { PlaceImage(File.ReadAllBytes(dialog.FileName), at); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notice?.Invoke("그림을 읽지 못했습니다 · " + ex.Message); }
    }

    void PlaceImage(byte[] bytes, Vec2 at)
    {
        if (Session is not { } s) return;
        if (PrepareImage(bytes, out var problem) is not { } file) { Notice?.Invoke(problem); return; }
        // Centres the image on the drop point in whole units. A 50×40 image dropped at (100, 100)
        // gets the box (75, 80, 50, 40).
        var box = new Box(Math.Round(at.X - file.Width / 2.0), Math.Round(at.Y - file.Height / 2.0), file.Width, file.Height);
        s.Do(scene => ShotEdits.AddImage(scene, file, box).Scene);
        Select([s.Scene.Elements[^1].Id]);
        if (ShotSession.AutoFrame) FitFrameToImages();
        Notice?.Invoke($"그림 · {file.Width} × {file.Height}");
    }

    /// <summary>클립보드의 웹 주소를 카드로 놓는다</summary>
    void PlaceWeb(Vec2 at)
    {
        var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || !url.Scheme.StartsWith("http", StringComparison.Ordinal))
        {
            Notice?.Invoke("클립보드에 웹 주소가 없습니다 · 주소를 복사한 뒤 누르세요");
            return;
        }
        // The card is 320×64 screen pixels at the current zoom.
        Add(new ShotElement { Id = "", Kind = ShotKind.Web, X = at.X, Y = at.Y, Width = 320 / Zoom, Height = 64 / Zoom, Text = url.ToString(), Style = Defaults }, true);
    }

    void Reorder(Func<ShotSession, string?> before)
    {
        if (Session is not { Selection.Count: > 0 } s) return;
        var ids = Expanded(s).Select(e => e.Id).ToList();
        // The expanded selection moves before this id; null means to the front.
        var target = before(s);
        s.Do(scene => ShotEdits.MoveBefore(scene, ids, target));
    }

    /// <summary>고른 것과 그 안에 담긴 것 · 장면 차례대로</summary>
    static List<ShotElement> Expanded(ShotSession s) => [.. s.Scene.Elements.Where(e => Picked(s, e))];

    /// <summary>
    /// Looks only one level down: an element counts when it or its direct container is selected.
    /// </summary>
    static bool Picked(ShotSession s, ShotElement e) => s.Selection.Contains(e.Id) || e.ContainerId is { } c && s.Selection.Contains(c);

    Vec2 ViewCenter => _canvas.ToScene(new Point(_canvas.ActualWidth / 2, _canvas.ActualHeight / 2));

    static ShotScene Pruned(ShotScene scene)
    {
        var used = scene.Elements.Select(e => e.FileId).OfType<string>().ToHashSet();
        // Drops every file that no element's FileId refers to.
        return scene with { Files = scene.Files.RemoveRange(scene.Files.Keys.Where(k => !used.Contains(k))) };
    }

    static Box BaseBox(ShotScene scene) => new(0, 0, scene.BaseWidth, scene.BaseHeight);

    static Box RoundBox(Rect r)
    {
        // Rounds outward. Rect(1.2, 2.7, 3, 1) gives x 1, y 2, width 5 − 1 = 4 and height 4 − 2 =
        // 2.
        var x = Math.Floor(r.X);
        var y = Math.Floor(r.Y);
        return new(x, y, Math.Ceiling(r.Right) - x, Math.Ceiling(r.Bottom) - y);
    }

    static bool ToClipboard(BitmapSource picture, string? elements)
    {
        // Puts the bitmap, a PNG stream and, when given, the element JSON on the clipboard
        // together; success depends on TryCopy.
        var data = new DataObject();
        data.SetImage(picture);
        data.SetData("PNG", new MemoryStream(ShotPainter.EncodePng(picture)));
        if (elements != null) data.SetData(ClipFormat, elements);
        return ShotTaker.TryCopy(data);
    }

    /// <summary>클립보드로 오가는 도형과 그 그림 파일</summary>
    sealed record Clip(ShotElement[] Elements, ShotImageFile[] Files);
}
