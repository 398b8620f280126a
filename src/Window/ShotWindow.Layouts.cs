/*
 * Applies, saves, loads, imports, exports and removes named panel layouts through the Layouts
 * store, and builds the three layout menus that drive those actions. It also sizes the menu bar to
 * the room its neighbours leave. It chooses which gallery thumbnails play, batching bursts of
 * scroll, resize and visibility events behind a short timer before PickPlaying recomputes the set
 * kept in _live. Rebuilding of the properties and layers is queued on the dispatcher so repeated
 * requests collapse into one, and Targets works out which element kinds and style the properties
 * apply to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using EVRARO.Shot;

namespace EVRARO;

public partial class ShotWindow : Window
{
    /// <summary>
    /// Loads a layout: the side panel, the inspector, the layers row and the color dock. A value that is missing or
    /// unreadable falls back to its default, and the result is remembered in the settings.
    /// </summary>
    internal void ApplyLayout(JsonObject panels)
    {
        // Falls back when the key is missing, is not a JSON value, cannot be read as a double, or
        // is NaN or infinite; for example "sideWidth": "wide" gives 260.
        double Number(string key, double fallback) => panels[key] is JsonValue v && v.TryGetValue(out double n) && double.IsFinite(n) ? n : fallback;
        // Falls back when the key is missing or is not a JSON boolean, so a string "true" counts
        // as unreadable.
        bool Flag(string key, bool fallback) => panels[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

        // An open panel is bounded by the column's own MinWidth, a closed one by the stored
        // _sideMin; a bound of zero or less becomes 200 on the next line.
        double minimum = _sideOpen ? SideColumn.MinWidth : _sideMin;
        double maximum = SideColumn.MaxWidth;
        // Example: a saved 90 with minimum 0 and MaxWidth 600 becomes Math.Clamp(90, 200, 600) =
        // 200. Math.Clamp throws if the lower bound exceeds the upper one.
        double width = Math.Clamp(Number("sideWidth", 260), minimum > 0 ? minimum : 200, maximum);
        if (_sideOpen)
        {
            SideColumn.Width = new GridLength(width);
        }
        else
        {
            // A closed panel keeps the width in _sideWidth instead of writing it to the collapsed
            // column.
            _sideWidth = new GridLength(width);
        }
        // Runs after the width is placed, so showing the panel sees the new value.
        ShowSidePanel(Flag("sideOpen", true));

        // The inspector width has both a floor and a ceiling, but the layers height only has a
        // floor; a saved 50 becomes LayersMinHeight when that is larger.
        _inspectorWanted = Math.Clamp(Number("inspectorWidth", 248), 220, InspectorMaxWidth);
        _layersWanted = Math.Max(LayersMinHeight, Number("layersHeight", 240));
        ShowInspector(Flag("inspectorOpen", true));
        if (_inspectorOpen)
        {
            // An open inspector gets InspectorFit rather than the raw wanted width.
            InspectorColumn.Width = new GridLength(InspectorFit);
        }

        LayersRow.Height = new GridLength(_layersWanted);
        // The row first takes the wanted height, then FitLayersRow adjusts it to the room
        // available.
        FitLayersRow();

        bool colorPanel = Flag("colorPanelOpen", true);
        SetColorDock(colorPanel);

        // the layout is remembered in the settings too, so opening again brings it back
        try
        {
            // Failed writes are swallowed, so the layout stays applied even when the settings
            // cannot be saved. The side width stored here is the clamped value, even when the
            // panel is closed.
            ShotSettings settings = ShotHost.Shot;
            settings.SetShotSideOpen(_sideOpen);
            settings.SetShotSideWidth(width);
            settings.SetShotInspectorOpen(_inspectorOpen);
            settings.SetShotInspectorWidth(_inspectorWanted);
            settings.SetShotLayersHeight(_layersWanted);
            settings.SetShotColorDockClosed(!colorPanel);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // ---- layouts -----------------------------------------------------------------------------------------------------

    private void FillLoadLayout(MenuItem menu)
    {
        ToolMenuBar bar = _menu;

        menu.Items.Add(ToolMenuBar.Heading("Default Layouts"));
        menu.Items.Add(bar.Plain("Default Layout", () => { ApplyLayout(DefaultLayout()); StatusText.Text = "레이아웃 · Default Layout"; }));
        menu.Items.Add(bar.Plain("Canvas Only", () =>
        {
            // Starts from the current layout, so widths, layers height and the color dock stay as
            // they are and only the side panel and inspector close.
            JsonObject panels = CaptureLayout();
            panels["sideOpen"] = false;
            panels["inspectorOpen"] = false;
            ApplyLayout(panels);
            StatusText.Text = "레이아웃 · Canvas Only · Tab · Shift+Tab 으로 패널을 다시 엽니다";
        }));

        // The User Layouts heading appears only when at least one saved layout exists; Import
        // stays available either way.
        IReadOnlyList<string> mine = Layouts.Names();
        if (mine.Count > 0)
        {
            menu.Items.Add(ToolMenuBar.Heading("User Layouts"));
            foreach (string name in mine)
            {
                string chosen = name;
                // Each item's action captures its own name, so choosing it loads that layout.
                menu.Items.Add(bar.Plain(name, () => LoadUserLayout(chosen)));
            }
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(bar.Plain("Import Layout…", ImportLayout));
    }

    private void FillSaveLayout(MenuItem menu)
    {
        ToolMenuBar bar = _menu;

        IReadOnlyList<string> mine = Layouts.Names();
        if (mine.Count > 0)
        {
            menu.Items.Add(ToolMenuBar.Heading("User Layouts"));
            foreach (string name in mine)
            {
                string chosen = name;
                // Picking an existing name overwrites it, after the confirmation that
                // SaveUserLayout shows when ask is true.
                menu.Items.Add(bar.Plain(name, () => SaveUserLayout(chosen, true), tip: "지금 배치로 덮어쓰기"));
            }
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(bar.Plain("Save Layout As…", SaveLayoutAs));
        menu.Items.Add(bar.Plain("Export Layout…", ExportLayout));
    }

    private void FillRemoveLayout(MenuItem menu)
    {
        ToolMenuBar bar = _menu;

        IReadOnlyList<string> mine = Layouts.Names();
        if (mine.Count > 0)
        {
            menu.Items.Add(ToolMenuBar.Heading("User Layouts"));
            foreach (string name in mine)
            {
                string chosen = name;
                menu.Items.Add(bar.Plain(name, () => RemoveUserLayout(chosen)));
            }
            menu.Items.Add(new Separator());
        }

        // The third argument is false when no user layouts exist.
        menu.Items.Add(bar.Plain("Remove All User Layouts…", RemoveAllLayouts, mine.Count > 0));
    }

    private void LoadUserLayout(string name)
    {
        // A null result leaves the current layout untouched and only reports the failure in the
        // status bar.
        JsonObject? panels = Layouts.Load(name);
        if (panels is null)
        {
            StatusText.Text = "레이아웃 '" + name + "' 을 읽지 못했습니다";
            return;
        }
        ApplyLayout(panels);
        StatusText.Text = "레이아웃 · " + name;
    }

    private void SaveUserLayout(string name, bool ask)
    {
        // Asks only when ask is true and the name already exists; declining returns before
        // anything is written.
        if (ask && Layouts.Exists(name) && !AxMessage.Confirm(this, "레이아웃 '" + name + "' 을 덮어쓸까요?", "지금 패널 배치로 바꿉니다", "덮어쓰기", "취소"))
        {
            return;
        }
        try
        {
            // The current layout is captured at the moment of saving. I/O, access and argument
            // errors appear in a message box, and any other exception propagates.
            Layouts.Save(name, CaptureLayout());
            StatusText.Text = "레이아웃 저장 · " + name;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
        {
            AxMessage.Tell(this, "레이아웃을 저장하지 못했습니다", exception.Message);
        }
    }

    private void SaveLayoutAs()
    {
        NameInputDialog dialog = new(this, "Save Layout As", "레이아웃 이름 · 지금 패널 배치(LIST EXPLORER · 인스펙터 · 레이어 · 색 판)를 저장합니다", "My Layout", null);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The name is trimmed before NameProblem checks it; a non-null result is the message
        // shown, and nothing is saved.
        string name = dialog.Result.Trim();
        string? problem = LayoutStore.NameProblem(name);
        if (problem is not null)
        {
            AxMessage.Tell(this, "레이아웃 이름을 쓸 수 없습니다", problem);
            return;
        }
        // Passes ask = true, so a name that already exists still prompts before being overwritten.
        SaveUserLayout(name, true);
    }

    private void ExportLayout()
    {
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Export Layout",
            Filter = "EVRARO 레이아웃 (*.axlayout)|*.axlayout",
            FileName = "PELTAVIA Layout.axlayout",
            AddExtension = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The layout's stored name is the chosen file name without its extension, so saving to
            // "Studio.axlayout" names it "Studio".
            Layouts.Export(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName), CaptureLayout());
            StatusText.Text = "레이아웃 내보냄 · " + dialog.FileName;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            AxMessage.Tell(this, "레이아웃을 내보내지 못했습니다", FileErrors.Describe(exception), detail: dialog.FileName);
        }
    }

    private void ImportLayout()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Import Layout",
            Filter = "EVRARO 레이아웃 (*.axlayout)|*.axlayout",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Import calls the callback with the name of a layout that already exists, and the
            // confirmation's answer decides whether to overwrite. A null return ends here without
            // loading anything.
            string? name = Layouts.Import(dialog.FileName, existing => AxMessage.Confirm(this, "레이아웃 '" + existing + "' 이 이미 있습니다", "가져온 것으로 덮어쓸까요?", "덮어쓰기", "취소"));
            if (name is null)
            {
                return;
            }
            // After import, the layout is read back by name from the store, so it is applied the
            // same way as a saved one.
            LoadUserLayout(name);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException || exception is ArgumentException)
        {
            AxMessage.Tell(this, "레이아웃을 가져오지 못했습니다", exception.Message, detail: dialog.FileName);
        }
    }

    private void RemoveUserLayout(string name)
    {
        if (!AxMessage.Confirm(this, "레이아웃 '" + name + "' 을 지울까요?", "되돌릴 수 없습니다", "지우기", "취소", destructive: true))
        {
            return;
        }
        try
        {
            Layouts.Remove(name);
            StatusText.Text = "레이아웃 지움 · " + name;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            AxMessage.Tell(this, "레이아웃을 지우지 못했습니다", exception.Message);
        }
    }

    private void RemoveAllLayouts()
    {
        // The count is read once and used in both the prompt and the status text.
        int count = Layouts.Names().Count;
        if (count == 0)
        {
            return;
        }
        if (!AxMessage.Confirm(this, $"저장한 레이아웃 {count}개를 모두 지울까요?", "되돌릴 수 없습니다 · 기본 레이아웃은 남습니다", "모두 지우기", "취소", destructive: true))
        {
            return;
        }
        try
        {
            Layouts.RemoveAll();
            StatusText.Text = $"레이아웃 {count}개 지움";
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            AxMessage.Tell(this, "레이아웃을 지우지 못했습니다", exception.Message);
        }
    }

    /// <summary>The title and separator ahead of the drawing, the tool radios beyond the hue strip, and the menu takes whatever is left between them.</summary>
    private void OnTopBarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes leave the available width unchanged, so they skip the refit.
        if (!e.WidthChanged)
        {
            return;
        }
        // Fits at once, then again at Loaded priority, after the groups beside the menu have been
        // measured at the new width.
        FitMenuBar();

        // fit again once the groups beside the menu have been laid out too
        Dispatcher.BeginInvoke(new Action(FitMenuBar), DispatcherPriority.Loaded);
    }

    /// <summary>Lets the menu take whatever the other groups leave.</summary>
    private void FitMenuBar()
    {
        if (_menu is null)
        {
            return;
        }
        // Example: a 1200 wide bar, 40 logo, 1 divider with 8 margin on each side, 300 of tools
        // and a HueWidth of 160 leaves 1200 - 40 - 1 - 16 - 300 - 160 = 683 for the menu.
        double room = TopBarGrid.ActualWidth - TitleLogo.ActualWidth - MenuDivider.ActualWidth - MenuDivider.Margin.Left
            - MenuDivider.Margin.Right - TopBarTools.ActualWidth - HueWidth;
        _menu.Fit(room);
    }

    /// <summary>The things the playing thumbnails react to: scrolling, resizing, the editor showing or hiding, the window state, scrubbing, and a hover.</summary>
    private void HookPlay()
    {
        // Scroll, size, editor visibility and window state changes go through the PlaySoon timer.
        // Hover and mouse-leave pick at once, but only in hover mode.
        Gallery.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => PlaySoon()));
        Gallery.SizeChanged += (_, _) => PlaySoon();
        Gallery.MouseMove += OnGalleryHover;
        // Leaving the gallery clears the hovered card, so in hover mode nothing plays.
        Gallery.MouseLeave += (_, _) => { _hovered = null; if (_view.Play == ShotPlayMode.Hover) PickPlaying(); };
        Editor.IsVisibleChanged += (_, _) => PlaySoon();
        StateChanged += (_, _) => PlaySoon();

        // scrubbing changes no playing flag, so it needs its own nudge.
        // any live file that now scrubs steps aside
        Action<string, bool> scrubbed = (_, _) => Dispatcher.BeginInvoke(new Action(PickPlaying), DispatcherPriority.Input);
        ThumbScrub.Changed += scrubbed;
        // Closing stops the pending timer and turns every playing card off.
        Closed += (_, _) => { _playTimer?.Stop(); StopAll(); ThumbScrub.Changed -= scrubbed; };
    }

    private void PlaySoon()
    {
        if (_playTimer is null)
        {
            // Created once, on first use, at Background priority with a 120 ms interval.
            _playTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(120) };
            _playTimer.Tick += (_, _) =>
            {
                // Stops itself, so each start produces one tick.
                _playTimer.Stop();
                PickPlaying();
            };
        }
        // Restarting on every call means a burst of events gives a single PickPlaying 120 ms after
        // the last one.
        _playTimer.Stop();
        _playTimer.Start();
    }

    private void OnGalleryHover(object sender, MouseEventArgs e)
    {
        // Finds the ListBoxItem holding the element under the pointer; any point outside a card
        // gives null.
        ShotItem? item = (e.OriginalSource as DependencyObject) is { } source
            && ItemsControl.ContainerFromElement(Gallery, source) is ListBoxItem { DataContext: ShotItem hovered }
                ? hovered
                : null;
        // Moving within the same card changes nothing and skips the recompute.
        if (ReferenceEquals(item, _hovered))
        {
            return;
        }
        _hovered = item;
        if (_view.Play == ShotPlayMode.Hover)
        {
            PickPlaying();
        }
    }

    /// <summary>Plays only what the current mode wants: the hovered item, what is on screen, or nothing. Scrolling, hovering, resizing and a mode change all come through here.</summary>
    private void PickPlaying()
    {
        HashSet<ShotItem> want = new();
        // Nothing plays unless the view is in tiles mode with playback on, the editor is hidden,
        // and the window is visible and not minimized; otherwise want stays empty and every live
        // card stops.
        bool eligible = _view.Mode == ShotViewMode.Tiles && _view.Play != ShotPlayMode.Off
            && Editor.Visibility != Visibility.Visible
            && WindowState != WindowState.Minimized
            && IsVisible;
        if (eligible && _view.Play == ShotPlayMode.Hover)
        {
            // The hovered card must still be in _items, be playable and not be caught by
            // ScrubsFirst.
            if (_hovered is { Playable: true } hovered && _items.Contains(hovered) && !ScrubsFirst(hovered))
            {
                want.Add(hovered);
            }
        }
        else if (eligible)
        {
            // The panel is looked up once and cached in _panel.
            ThumbPanel? panel = _panel ??= FindPanel(Gallery);
            if (panel is not null)
            {
                // what is on screen, in reading order, never more than the budget allows
                List<(double Y, double X, ShotItem Item)> visible = new();
                foreach (ListBoxItem container in panel.Children.OfType<ListBoxItem>())
                {
                    if (container.DataContext is not ShotItem item || !item.Playable || !container.IsVisible)
                    {
                        continue;
                    }
                    Rect bounds;
                    try
                    {
                        // TransformToAncestor throws InvalidOperationException for a container
                        // that is not under Gallery, and such cards are skipped.
                        bounds = container.TransformToAncestor(Gallery).TransformBounds(new Rect(container.RenderSize));
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    // Partly visible cards count: with a 600 high gallery, a card spanning 580 to
                    // 700 is kept.
                    if (bounds.Bottom < 0 || bounds.Top > Gallery.ActualHeight)
                    {
                        continue;
                    }
                    visible.Add((bounds.Top, bounds.Left, item));
                }
                // Sorted top to bottom, then left to right, and capped at MaxLive cards.
                foreach ((double _, double _, ShotItem item) in visible.OrderBy(static v => v.Y).ThenBy(static v => v.X).Take(MaxLive))
                {
                    want.Add(item);
                }
            }
        }

        // a card that is being scrubbed shows its still instead
        if (ThumbScrub.Active is { } scrubbing)
        {
            // Paths are compared without regard to case.
            want.RemoveWhere(i => string.Equals(i.Path, scrubbing, StringComparison.OrdinalIgnoreCase));
        }

        // A snapshot is taken with ToList because _live changes inside the loop. Cards no longer
        // wanted stop; cards still wanted are set to play again in the next loop.
        foreach (ShotItem playing in _live.Where(i => !want.Contains(i)).ToList())
        {
            playing.Playing = false;
            _live.Remove(playing);
        }
        foreach (ShotItem item in want)
        {
            item.Playing = true;
            _live.Add(item);
        }
    }

    private void StopAll()
    {
        // Clears the flag on every live card before emptying _live.
        foreach (ShotItem item in _live)
        {
            item.Playing = false;
        }
        _live.Clear();
    }

    // ---- viewer toggles ----------------------------------------------------------------------------------------------

    private void OnPlayModeClick(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive while _syncingView is set, or from a button whose Tag does not parse
        // as a mode, are ignored.
        if (_syncingView
            || sender is not ToggleButton { Tag: string tag } button
            || !Enum.TryParse(tag, out ShotPlayMode mode))
        {
            return;
        }
        // Checking a button selects its mode; unchecking it turns playback off, whichever button
        // it was.
        SetView(_view with { Play = button.IsChecked == true ? mode : ShotPlayMode.Off });
        PickPlaying();
    }

    // ---- properties --------------------------------------------------------------------------------------------------

    private static ShotColor Opaque(uint rgb) => new(0xFF000000u | rgb);

    /// <summary>Hooks the color popup: its keys, and the cleanup once it closes.</summary>
    private void BuildProperties()
    {
        ColorPopupBody.PreviewKeyDown += OnColorPopupKey;
        ColorPopup.Closed += (_, _) => EndColorPopup();
    }

    /// <summary>Rebuilds the properties and the layers one notch later, once; while a slider is being dragged it waits until it lets go.</summary>
    private void RefreshProperties()
    {
        // While a slider drags, the request is only noted in _refreshAfterSlide; a request already
        // queued absorbs later ones.
        if (_sliding)
        {
            _refreshAfterSlide = true;
            return;
        }
        if (_propertiesPending)
        {
            return;
        }
        _propertiesPending = true;
        // The flag is cleared before the rebuild runs, so a request made during the rebuild queues
        // another pass.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _propertiesPending = false;
            BuildPropertiesNow();
            BuildLayersNow();
        }), DispatcherPriority.Background);
    }

    /// <summary>The kinds the variant targets: the selected elements when something is selected, else the armed tool.</summary>
    private (HashSet<ShotKind> Kinds, ShotStyle Style, ShotElement? Selected, bool FromSelection) Targets()
    {
        ShotEditor editor = _editor;
        if (editor.SelectedElements.Count > 0)
        {
            // Targets include the selected elements plus any scene elements whose ContainerId
            // points at one of them.
            HashSet<string> ids = editor.SelectedElements.Select(static e => e.Id).ToHashSet();
            IEnumerable<ShotElement> children = _session?.Scene.Elements.Where(e => e.ContainerId is { } owner && ids.Contains(owner)) ?? [];
            List<ShotElement> all = [.. editor.SelectedElements, .. children];
            // Style and Selected come from the first non-text selection, or from the first
            // selected element when all of them are text.
            ShotElement primary = editor.SelectedElements.FirstOrDefault(e => e.Kind != ShotKind.Text) ?? editor.SelectedElements[0];
            return (all.Select(static e => e.Kind).ToHashSet(), primary.Style, primary, true);
        }
        // With nothing selected, the armed tool maps to a kind; tools with no kind give an empty
        // set.
        ShotKind? kind = editor.Tool switch
        {
            ShotTool.Rect => ShotKind.Rect,
            ShotTool.Ellipse => ShotKind.Ellipse,
            ShotTool.Diamond => ShotKind.Diamond,
            ShotTool.Triangle => ShotKind.Triangle,
            ShotTool.Line or ShotTool.Arrow or ShotTool.Elbow => ShotKind.Line,
            ShotTool.Draw or ShotTool.Highlighter => ShotKind.Draw,
            ShotTool.Text => ShotKind.Text,
            ShotTool.Image => ShotKind.Image,
            ShotTool.Web => ShotKind.Web,
            ShotTool.Frame => ShotKind.Frame,
            _ => null,
        };
        // Line, Arrow and Elbow read LineDefaults, and every other tool reads Defaults.
        return (kind is null ? [] : [kind.Value], editor.Tool is ShotTool.Line or ShotTool.Arrow or ShotTool.Elbow ? editor.LineDefaults : editor.Defaults, null, false);
    }

    private void ShowProperties(bool shown)
    {
        // The panel and its hint are never shown together.
        PropertiesPanel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        PropertiesHint.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
    }
}
