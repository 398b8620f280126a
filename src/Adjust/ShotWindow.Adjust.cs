using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace EVRARO;

public partial class ShotWindow
{
    /// <summary>열린 조정 카드 하나의 편집 상태.</summary>
    internal sealed class AdjustState(ShotElement? element, ShotAdjustLayer[] stack, int index, ShotAdjustment value)
    {
        /// <summary>조정하는 그림 — null 이면 바탕.</summary>
        public ShotElement? Element { get; } = element;
        public ShotAdjustLayer[] Stack { get; } = stack;
        /// <summary>스택에서 고치는 자리 — Stack.Length 이면 새 조정.</summary>
        public int Index { get; } = index;
        /// <summary>
        /// A card opened from OpenAdjust gets Index equal to Stack.Length, so IsNew is true only
        /// for an adjustment not yet in the stack.
        /// </summary>
        public bool IsNew => Index >= Stack.Length;
        public ShotAdjustment Value { get; set; } = value;
        public ShotAdjustKind Kind => Value.Kind;
        public int Amount => Value.Amount;
        /// <summary>
        /// A new entry is built from Value alone. An existing entry keeps its other fields, such as
        /// Hidden, and swaps only Value.
        /// </summary>
        public ShotAdjustLayer Entry => IsNew ? new(Value) : Stack[Index] with { Value = Value };
        public int Channel { get; set; }
        public int LastToneCh { get; set; }
        public List<Action> Syncs { get; } = [];
        public Action? Repaint { get; set; }
        public Action? RowSync { get; set; }
        public StackPanel? Host { get; set; }
        /// <summary>조정 전 그림의 256칸 히스토그램(0 = 밝기, 1~3 = R·G·B) — 세는 동안은 null.</summary>
        public int[][]? Histogram { get; set; }
        /// <summary>
        /// Color Balance reuses Channel as a tone tab, so it is clamped to stay inside the four
        /// histograms.
        /// </summary>
        public int[]? Bins => Histogram?[Math.Clamp(Channel, 0, 3)];
        public WriteableBitmap? Preview { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>이 조정 아래까지 적용한 BGRA 화소.</summary>
        public byte[] Source { get; set; } = [];
        /// <summary>지금 값과 위의 조정까지 적용한 BGRA 화소.</summary>
        public byte[] Work { get; set; } = [];
        public double OutBlack(int channel) => Value.Levels[channel].OutBlack;
        public double OutWhite(int channel) => Value.Levels[channel].OutWhite;
    }

    private bool _adjustQueued;
    /// <summary>
    /// Single-entry cache keyed by file id, so reopening adjustments on the same image skips
    /// decoding.
    /// </summary>
    private (string? FileId, BitmapSource? Image) _adjustDecoded;

    /// <summary>조정을 걸 곳 — 열린 카드의 그림, 아니면 고른 그림 하나, 아무것도 안 골랐으면 바탕. 안 되면 까닭.</summary>
    private (ShotElement? Element, string? Reason) AdjustTarget()
    {
        if (_session is not { } s) return (null, "열린 그림이 없습니다");
        if (_adjust is { } st)
            return st.Element is null ? (null, null) : s.Scene.Find(st.Element.Id) is { } now ? (now, null) : (null, "조정하던 그림이 지워졌습니다");
        var picked = s.Selected;
        if (picked.Count == 0)
            return s.Scene.IsBoard || s.Scene.BaseCleared || Board.BaseImage is null ? (null, "조정할 그림을 하나 골라 주세요") : (null, null);
        // Only a selection of exactly one image element qualifies.
        return picked is [{ Kind: ShotKind.Image } one] ? (one, null) : (null, "조정은 그림 하나나 바탕에만 걸 수 있습니다");
    }

    /// <summary>조정을 받을 레이어의 조정 스택과 조정 전 그림.</summary>
    private sealed record LayerPixels(ShotAdjustLayer[] Stack, BitmapSource Original);

    /// <summary>조정 스택과 조정 전 원본 그림 — 그림이 아니면 null.</summary>
    private LayerPixels? LayerInfo(ShotElement? element)
    {
        if (_session is not { } s) return null;
        if (element is null) return !s.Scene.IsBoard && Board.BaseImage is { } image ? new(s.Scene.BaseAdjustments, image) : null;
        // Falls back to the passed element when the scene no longer holds it.
        var now = s.Scene.Find(element.Id) ?? element;
        if (s.Scene.FileOf(now) is not { } file) return null;
        if (_adjustDecoded.FileId != file.Id)
        {
            try
            {
                // OnLoad reads the whole stream now, so the MemoryStream is not needed afterwards.
                var decoded = BitmapFrame.Create(new MemoryStream(file.Bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Frozen so the cached bitmap can be shared and reused across cards.
                decoded.Freeze();
                _adjustDecoded = (file.Id, decoded);
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException) { return null; }
        }
        return new(now.Adjustments, _adjustDecoded.Image!);
    }

    /// <summary>새 조정을 연다 — 열린 것은 먼저 확정한다.</summary>
    private void OpenAdjust(ShotAdjustKind kind)
    {
        // The open card is committed first. Otherwise AdjustTarget would keep returning the open
        // card's element instead of the current selection.
        FinishAdjust();
        var (element, reason) = AdjustTarget();
        if (reason != null) { StatusText.Text = reason; return; }
        if (LayerInfo(element) is not { } info) { StatusText.Text = "조정할 그림을 읽지 못했습니다"; return; }
        // Index Stack.Length appends the new adjustment on top of the stack.
        StartAdjust(element, info, info.Stack.Length, new ShotAdjustment(kind));
    }

    /// <summary>스택의 index 자리를 카드로 열고 미리보기를 건다.</summary>
    private void StartAdjust(ShotElement? element, LayerPixels info, int index, ShotAdjustment value)
    {
        _editor?.CommitText();
        var (pixels, width, height) = Bgra(info.Original);
        // Source holds the original with only the layers below index applied. Layers above are
        // applied on every render.
        ShotAdjust.Apply(pixels, info.Stack[..index]);
        var st = new AdjustState(element, info.Stack, index, value)
        {
            Width = width, Height = height, Source = pixels,
            Preview = new WriteableBitmap(width, height, info.Original.DpiX, info.Original.DpiY, PixelFormats.Bgra32, null),
        };
        // Set before the histogram count starts, because CountHistogram drops its result unless
        // _adjust is still this state.
        _adjust = st;
        RenderAdjust(st);
        if (element is null) Board.ShowBasePreview(st.Preview);
        else Board.ShowImagePreview(element.FileId, st.Preview);
        ShowAdjustStack();
        StatusText.Text = AdjustName(value.Kind) + " · Enter 적용 · Esc 버리기";
        CountHistogram(st);
    }

    private async void CountHistogram(AdjustState st)
    {
        // Read before the await so the count uses the pixels this card started with.
        var source = st.Source;
        var bins = await Task.Run(() => ShotAdjust.Histogram(source));
        // The card was closed or replaced while counting, so the result belongs to nobody.
        if (_adjust != st) return;
        st.Histogram = bins;
        st.Repaint?.Invoke();
    }

    /// <summary>카드의 값을 바꾸고 손잡이·글자·미리보기를 맞춘다.</summary>
    private void SetAdjust(ShotAdjustment value)
    {
        if (_adjust is not { } st) return;
        st.Value = value;
        // Runs over a snapshot, so a sync that adds or removes entries does not break the loop.
        foreach (var sync in st.Syncs.ToList()) sync();
        st.Repaint?.Invoke();
        st.RowSync?.Invoke();
        // Shades and the output text follow at once, without waiting for the pixel render.
        if (st.Kind == ShotAdjustKind.Levels) { UpdateShades(); RefreshOutputRange(); }
        // Renders are coalesced. A burst of SetAdjust calls during a drag queues one Background
        // render, which reads whatever value is current when it runs.
        if (_adjustQueued) return;
        _adjustQueued = true;
        Dispatcher.BeginInvoke(() => { _adjustQueued = false; if (_adjust is { } now) RenderAdjust(now); }, DispatcherPriority.Background);
    }

    private void RenderAdjust(AdjustState st)
    {
        // Cloned so Source stays intact for the next render.
        var work = (byte[])st.Source.Clone();
        // For a new entry Index + 1 exceeds the stack, so Skip yields nothing and only this entry
        // applies.
        ShotAdjust.Apply(work, [st.Entry, .. st.Stack.Skip(st.Index + 1)]);
        st.Work = work;
        // While comparing, Work is still refreshed but the preview is left alone. Stride is 4
        // bytes per BGRA pixel.
        if (!_comparing) st.Preview?.WritePixels(new Int32Rect(0, 0, st.Width, st.Height), work, st.Width * 4, 0);
    }

    /// <summary>열린 조정을 되돌리기 한 번으로 확정하고 카드를 닫는다.</summary>
    private void FinishAdjust()
    {
        if (_adjust is not { } st) return;
        // A new adjustment always counts as a change, even at default values.
        var changed = st.IsNew || st.Stack[st.Index].Value != st.Value;
        // The new stack is built from st before CloseAdjust clears _adjust.
        ShotAdjustLayer[] stack = st.IsNew ? [.. st.Stack, st.Entry] : [.. st.Stack.Select((l, i) => i == st.Index ? st.Entry : l)];
        // Closed before committing so ShowAdjustStack inside CommitStack sees no open card.
        CloseAdjust();
        // Goes through CommitStack, which records it as one undo step.
        if (changed) CommitStack(st.Element, stack, AdjustName(st.Kind) + " 적용했습니다 · 되돌리기 Ctrl+Z");
    }

    /// <summary>카드를 닫고 미리보기를 거둔다 — 값은 버린다.</summary>
    private void CloseAdjust()
    {
        if (_adjust is not { } st) return;
        _adjust = null;
        // Compare mode belongs to the card and ends with it.
        _comparing = false;
        _compareOriginal = null;
        if (st.Element is null) Board.ShowBasePreview(null);
        else Board.ShowImagePreview(null, null);
        ShowAdjustStack();
    }

    private void CommitStack(ShotElement? element, ShotAdjustLayer[] stack, string note)
    {
        if (_session is not { } s) return;
        // If the element was deleted while the card was open, nothing is written.
        if (element != null && s.Scene.Find(element.Id) is null) { StatusText.Text = "조정하던 그림이 지워졌습니다"; return; }
        s.Do(scene => element is null
            ? scene with { BaseAdjustments = stack }
            : ShotEdits.Replace(scene, [(scene.Find(element.Id)! with { Adjustments = stack }).Touched()]));
        StatusText.Text = note;
        ShowAdjustStack();
    }

    /// <summary>지금 대상의 확정된 스택을 고친다(열린 카드는 먼저 확정).</summary>
    private void EditStack(Func<ShotAdjustLayer[], ShotAdjustLayer[]> change, string note)
    {
        // The open card is committed first, so change works on a stack that already contains it.
        FinishAdjust();
        var (element, reason) = AdjustTarget();
        if (reason != null || _session is not { } s) return;
        CommitStack(element, change(element?.Adjustments ?? s.Scene.BaseAdjustments), note);
    }

    private void RemoveAdjust(int index)
    {
        // An unsaved new adjustment is not in the stack yet, so removing its row just discards the
        // card.
        if (_adjust is { IsNew: true } st && st.Index == index) { CloseAdjust(); return; }
        EditStack(stack => [.. stack.Where((_, i) => i != index)], "조정을 뺐습니다 · 되돌리기 Ctrl+Z");
    }

    private void ToggleAdjustHidden(int index) =>
        EditStack(stack => [.. stack.Select((l, i) => i == index ? l with { Hidden = !l.Hidden } : l)], "조정을 숨기거나 보였습니다");

    /// <summary>접힌 조정 줄을 누르면 그 조정을 카드로 연다.</summary>
    private void OnAdjustEntryUp(int index, bool open, MouseButtonEventArgs e)
    {
        // The open row's card is already showing. Handled keeps the click from reaching the board.
        if (open) return;
        e.Handled = true;
        FinishAdjust();
        var (element, reason) = AdjustTarget();
        if (reason != null) { StatusText.Text = reason; return; }
        // Index is rechecked because FinishAdjust may just have changed the stack.
        if (LayerInfo(element) is { } info && index < info.Stack.Length) StartAdjust(element, info, index, info.Stack[index].Value);
    }

    private UIElement AdjustTool(string icon, string tip, Action run)
    {
        var button = new Button { Style = (Style)FindResource("PropAct"), Width = ToggleWidth, Height = 20, ToolTip = tip, Content = IconPath(icon, 12) };
        button.Click += (_, e) => { e.Handled = true; run(); };
        return button;
    }

    private static void HoverAdjustEntry(Border card, StackPanel tools, bool on)
    {
        card.Background = on ? RowHover : Brushes.Transparent;
        tools.Opacity = on ? 1 : 0;
    }

    /// <summary>
    /// At 100 the percent text is blank; below 100 it shows, for example "40%".
    /// </summary>
    private static void SyncAdjustEntry(AdjustState state, TextBlock percent) => percent.Text = state.Amount < 100 ? state.Amount + "%" : "";

    /// <summary>접힌 줄의 Amount 막대를 칸 너비에 맞춘다.</summary>
    private static void FitAmountFill(Grid track)
    {
        // Child 1 with an int Tag is the fill. Track 200 wide with Amount 40 gives a fill of 80.
        if (track.Children.Count > 1 && track.Children[1] is Border { Tag: int amount } fill) fill.Width = track.ActualWidth * amount / 100.0;
    }

    /// <summary>채널을 바꾸고 카드를 다시 짠다.</summary>
    private void SwitchChannel(AdjustState st, int channel)
    {
        // The previous channel is kept for the curve editor's CanAddHandle check.
        st.LastToneCh = st.Channel;
        st.Channel = channel;
        BuildAdjustBody();
        foreach (var sync in st.Syncs.ToList()) sync();
    }

    /// <summary>
    /// AutoLevels branches on Kind, so curves share it.
    /// </summary>
    private void AutoCurve(AdjustState st) => AutoLevels(st);

    /// <summary>회색 손잡이 자리 — 감마 g 이면 입력 범위의 0.5^g 지점이 출력 가운데가 된다.</summary>
    private static double MidtonePosition(ShotAdjustment v) => v.InBlack + Math.Pow(0.5, v.InGamma(0)) * (v.InWhite - v.InBlack);

    /// <summary>reach 안에서 (x, y)에 가장 가까운 곡선 핸들 — 없으면 -1.</summary>
    private static int NearestPoint(IReadOnlyList<(int X, int Y)> points, double x, double y, double reach)
    {
        var best = -1;
        for (var i = 0; i < points.Count; i++)
        {
            var distance = Math.Sqrt(Math.Pow(points[i].X - x, 2) + Math.Pow(points[i].Y - y, 2));
            // reach shrinks to each match, so a later point must be at least as close to win. On a
            // tie the later index wins.
            if (distance <= reach) (best, reach) = (i, distance);
        }
        return best;
    }

    /// <summary>
    /// The levels plot is the first Grid in the card body that holds a Path.
    /// </summary>
    private Grid? LevelsPlot() => AdjustBody.Children.OfType<Grid>().FirstOrDefault(g => g.Children.OfType<Path>().Any());

    /// <summary>레벨 카드의 히스토그램과 가림을 다시 그린다(카드가 다 놓인 뒤).</summary>
    private void RefreshLevelsPlot() => Dispatcher.BeginInvoke(() =>
    {
        if (_adjust is { Bins: { } bins } && LevelsPlot() is { } plot) DrawHistogram(plot, bins);
        UpdateShades();
    }, DispatcherPriority.Loaded);

    private static void DrawHistogram(Grid plot, int[] bins)
    {
        // Skipped until the plot has been laid out.
        if (plot.ActualWidth > 0 && plot.Children.OfType<Path>().FirstOrDefault() is { } path)
            path.Data = HistogramShape(bins, plot.ActualWidth, plot.ActualHeight);
    }

    /// <summary>입력 검정·흰색 밖을 어둡게 가린다.</summary>
    private void UpdateShades()
    {
        if (_adjust is not { } st || LevelsPlot() is not { } plot) return;
        foreach (var shade in plot.Children.OfType<Border>())
            shade.Width = plot.ActualWidth * (shade.HorizontalAlignment == HorizontalAlignment.Left ? st.Value.InBlack : 255 - st.Value.InWhite) / 255.0;
    }

    /// <summary>Output 줄 오른쪽의 "검정 – 흰색" 글자.</summary>
    private void RefreshOutputRange() => Dispatcher.BeginInvoke(() =>
    {
        if (_adjust is not { } st) return;
        var ch = Math.Clamp(st.Channel, 0, 3);
        // The output text is recognised by its ValueFont reference among DockPanel children.
        foreach (var text in AdjustBody.Children.OfType<DockPanel>().SelectMany(d => d.Children.OfType<TextBlock>()).Where(t => ReferenceEquals(t.FontFamily, ValueFont)))
            text.Text = $"{st.OutBlack(ch)} – {st.OutWhite(ch)}";
    }, DispatcherPriority.Loaded);

    // ---- 레이어 메뉴

    /// <summary>레이어 구조를 바꾸는 명령 — 열린 조정과 글자 입력을 먼저 마친다.</summary>
    private void EditLayer(Action edit)
    {
        // Layer edits act on committed scene state, so the card and text input are finished first.
        FinishAdjust();
        _editor?.CommitText();
        edit();
        // Focus returns to the board so its shortcuts keep working after a menu click.
        Board.Focus();
    }

    /// <summary>고른 영역을 새 레이어로 복사하거나 잘라 낸다.</summary>
    private void LayerViaPixels(bool cut)
    {
        if (_editor is not { HasArea: true } editor) { StatusText.Text = "먼저 영역을 고르세요 · 선택 도구로 끌어 고릅니다"; return; }
        if (cut) editor.LayerViaCut();
        else editor.LayerViaCopy();
    }

    /// <summary>레이어 칸의 오른쪽 클릭·▾ 메뉴.</summary>
    private void FillLayersMenu(ContextMenu menu)
    {
        menu.Items.Clear();
        var s = _session;
        var picked = s is { Selection.IsEmpty: false };
        void Line(string text, string? icon, Action run, bool enabled, string? key = null)
        {
            var line = AxToolbar.MenuLine(text, icon, run, null, key);
            // Every layer command is disabled while an adjustment card is open.
            line.IsEnabled = enabled && !AdjustOpen;
            menu.Items.Add(line);
        }
        Line("새 레이어", "Icon.Plus", () => EditLayer(() => _editor?.NewLayer()), s != null, "Ctrl+Shift+N");
        Line("레이어 복제", "Icon.Duplicate", () => EditLayer(() => _session?.DuplicateLayer()), picked, "Ctrl+D");
        Line("레이어 지우기", "Icon.Trash", () => EditLayer(() => { PickWholeLayers(); _editor?.Delete(); }), picked, "Del");
        menu.Items.Add(new Separator());
        Line("그룹으로 묶기", "Icon.Group", () => EditLayer(() => _session?.GroupLayers()), picked, "Ctrl+G");
        Line("그룹 풀기", "Icon.Folder", () => EditLayer(() => _session?.UngroupLayers()), picked, "Ctrl+Shift+G");
        menu.Items.Add(new Separator());
        Line("아래 레이어와 합치기", null, MergeDown, s?.CanMergeDown == true, "Ctrl+E");
        Line("고른 레이어 합치기", null, MergeSelected, CanMergeSelection, "Ctrl+E");
        Line("보이는 레이어 합치기", null, MergeVisible, CanMergeVisible);
        menu.Items.Add(new Separator());
        Line("바탕을 레이어로", "Icon.Image", BaseToLayer, s is { Scene.IsBoard: false, Scene.BaseCleared: false });
        Line("이미지 병합", null, FlattenImage, s?.Image != null);
    }
}
