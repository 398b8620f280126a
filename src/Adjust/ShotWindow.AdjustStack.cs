/*
 * Keeps the shot window's adjustment panel in step with the adjustment layers of the current
 * target. It draws each layer as a row with a summary, marks the row under edit and gives it a
 * host for its controls. It also covers comparing against the original, the add menu, shortcut
 * keys, and committing or discarding an edit on an outside click or a key. Shared state is
 * `_adjust` (the edit in progress: Stack, Entry, Index, Host, Preview, Work), plus `_comparing`
 * and `_compareOriginal`. ShowAdjustStack is the entry point; while it builds the open row,
 * AdjustEntryView sets the edit's Host and RowSync, and only then is BuildAdjustBody called.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using AX.Base;
using AX.Shot;
using AX.Ui;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using UserControl = System.Windows.Controls.UserControl;

namespace EVRARO;

public partial class ShotWindow : Window
{
    // ---- 조정 패널 ----------------------------------------------------

    /// <summary>조정 목록을 다시 그린다 — 편집 중이면 새 조정까지 포함한다.</summary>
    internal void ShowAdjustStack()
    {
        AdjustState? state = _adjust;
        ShotAdjustLayer[]? stack;
        if (state != null)
        {
            // A new adjustment is not in Stack yet, so it is appended and drawn as the topmost
            // row; a stack of 2 plus a new Entry gives 3 rows.
            stack = state.IsNew ? [.. state.Stack, state.Entry] : state.Stack;
        }
        else
        {
            // With no edit running, the list comes from the target's layer info, but only when
            // AdjustTarget reports no reason; otherwise stack stays null and the panel hides.
            var (element, reason) = AdjustTarget();
            stack = reason == null && LayerInfo(element) is { } info ? info.Stack : null;
        }

        // If the open row's Host is still in the list, the rebuild is skipped, because clearing
        // the children would tear the live edit controls out of the card.
        if (state?.Host != null && AdjustList.IsAncestorOf(state.Host))
            return;

        AdjustList.Children.Clear();
        AdjustBody.Children.Clear();
        // Without a stack the adjustment card collapses and the properties card takes the
        // star-sized row.
        if (stack is null)
        {
            AdjustCard.Visibility = Visibility.Collapsed;
            PropertiesCard.Visibility = Visibility.Visible;
            AdjustRow.Height = GridLength.Auto;
            PropsRow.Height = new GridLength(1, GridUnitType.Star);
            return;
        }

        AdjustTitle.Text = $"ADJUSTMENTS · {stack.Length}";
        // Walks from the last layer down to index 0, so the newest layer sits at the top; the
        // `first` argument marks the top row (i == Length-1) and `last` marks the bottom row (i ==
        // 0).
        for (int i = stack.Length - 1; i >= 0; i--)
        {
            bool open = state != null && state.Index == i;
            AdjustList.Children.Add(AdjustEntryView(i, stack[i], open, i == stack.Length - 1, i == 0));
        }

        AdjustCard.Visibility = Visibility.Visible;
        bool editing = state != null;
        PropertiesCard.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        AdjustRow.Height = editing ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        PropsRow.Height = editing ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        // Outside an edit the card is capped at 294 px under the properties card; while editing it
        // fills the star row instead.
        AdjustCard.MaxHeight = editing ? double.PositiveInfinity : 294;
        if (editing)
            BuildAdjustBody();
    }

    /// <summary>
    /// Kinds not named in the first two arms, such as Levels or Curves, fall to ToneDot.
    /// </summary>
    private static Brush DotOf(ShotAdjustKind kind) => kind switch
    {
        ShotAdjustKind.HueSaturation or ShotAdjustKind.ColorBalance => ColorDot,
        ShotAdjustKind.Invert or ShotAdjustKind.Desaturate => PlainDot,
        _ => ToneDot,
    };

    /// <summary>
    /// Positives get a leading "+", zero stays bare, and ASCII minus becomes the typographic minus:
    /// 12 gives "+12", -5 gives "−5", 0 gives "0". Invariant culture keeps "." as the decimal
    /// point.
    /// </summary>
    private static string Signed(double v, string format = "0") =>
        (v > 0 ? "+" : "") + v.ToString(format, CultureInfo.InvariantCulture).Replace('-', '−');

    /// <summary>접힌 조정 줄에 보이는 한 줄 요약.</summary>
    internal static string AdjustSummary(ShotAdjustLayer layer)
    {
        ShotAdjustment adj = layer.Value.Safe();
        string text;
        switch (adj.Kind)
        {
            case ShotAdjustKind.BrightnessContrast:
                text = $"Bright {Signed(adj.Brightness)} · Contrast {Signed(adj.Contrast)}{(adj.Legacy ? " · Legacy" : "")}";
                break;
            case ShotAdjustKind.Levels:
            {
                // Only the master entry, Levels[0], is written out; for example InBlack 10, Gamma
                // 1.2, InWhite 240 with output 0–255 gives "10 · 1.20 · 240".
                var master = adj.Levels[0];
                string input = $"{master.InBlack} · {master.Gamma.ToString("0.00", CultureInfo.InvariantCulture)} · {master.InWhite}";
                // The output range is added only when it differs from 0–255, e.g. " → 16–235".
                string output = master.OutBlack == 0 && master.OutWhite == 255 ? "" : $" → {master.OutBlack}–{master.OutWhite}";
                // Entries after index 0 are not printed; " · RGB" only signals that at least one
                // of them is not identity.
                text = input + output + (adj.Levels.Skip(1).Any(l => !l.IsIdentity) ? " · RGB" : "");
                break;
            }
            case ShotAdjustKind.Curves:
            {
                // Curves[0..3] pair with RGB, R, G, B, so at least four curves are needed. A
                // channel is listed unless its curve is exactly the two points (0,0) and
                // (255,255); any extra point counts as a change.
                string channels = string.Join(" · ", new[] { "RGB", "R", "G", "B" }
                    .Where((_, i) => adj.Curves[i] is not [(0, 0), (255, 255)]));
                text = channels.Length > 0 ? "곡선 " + channels : "곡선";
                break;
            }
            case ShotAdjustKind.Exposure:
                text = $"{Signed(adj.Exposure, "0.00")} · {Signed(adj.Offset, "0.0000")} · {adj.Gamma.ToString("0.00", CultureInfo.InvariantCulture)}";
                break;
            case ShotAdjustKind.HueSaturation:
                text = $"Hue {Signed(adj.Hue)} · Sat {Signed(adj.Saturation)} · Light {Signed(adj.Lightness)}";
                break;
            case ShotAdjustKind.ColorBalance:
            {
                // Takes the first of the three tonal ranges whose balance is not Zero, together
                // with its index. When all are Zero, FirstOrDefault yields the default tuple, so
                // balance is null and the text is all zeros. Later non-zero ranges are not shown.
                var (balance, range) = adj.Balance.Select((b, i) => (b, i)).FirstOrDefault(t => t.b != ShotBalance.Zero);
                text = balance is null
                    ? "0 · 0 · 0"
                    : $"{new[] { "Shadow", "Mid", "High" }[range]} {Signed(balance.CyanRed)} · {Signed(balance.MagentaGreen)} · {Signed(balance.YellowBlue)}";
                break;
            }
            case ShotAdjustKind.Invert:
                text = "색 뒤집기";
                break;
            // Desaturate and any other kind not matched above end here.
            default:
                text = "회색으로";
                break;
        }
        // A masked layer gets " · 영역" after whatever its kind produced.
        if (layer.Mask != null)
            text += " · 영역";
        return text;
    }

    /// <summary>
    /// Builds one list row: a 14 px gutter holding the chain line and the kind dot, and a card
    /// holding the header, plus either the summary and amount bar or the edit host.
    /// </summary>
    private FrameworkElement AdjustEntryView(int index, ShotAdjustLayer entry, bool open, bool first, bool last)
    {
        string name = AdjustName(entry.Value.Kind);
        // The open row shows the live amount from the edit, so the percent follows the slider
        // before anything is stored.
        int amount = open && _adjust != null ? _adjust.Amount : entry.Amount;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A single row gets no chain line. The top row's line starts 14 px down, below its dot,
        // and the bottom row's line is only 16 px tall, so the line runs between dots and never
        // past the end ones.
        if (!(first && last))
        {
            row.Children.Add(new Rectangle
            {
                Width = 1,
                Fill = ChainLine,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(6, first ? 14 : 0, 0, 0),
                VerticalAlignment = last ? VerticalAlignment.Top : VerticalAlignment.Stretch,
                Height = last ? 16 : double.NaN,
            });
        }

        Brush dot = DotOf(entry.Value.Kind);
        // Hidden layers draw a hollow dot (panel fill, kind-coloured stroke); visible ones draw a
        // solid dot ringed in the panel colour.
        row.Children.Add(new Ellipse
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(2, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = entry.Hidden ? PanelBack : dot,
            Stroke = entry.Hidden ? dot : PanelBack,
            StrokeThickness = entry.Hidden ? 1.2 : 2,
        });

        var body = new StackPanel();
        var head = new DockPanel
        {
            Height = 24,
            LastChildFill = true,
            Background = Brushes.Transparent,
            Cursor = open ? Cursors.Arrow : Cursors.Hand,
        };
        AutomationProperties.SetName(head, name);

        // The eye and trash buttons show fully only on the open row. Collapsed rows start at
        // opacity 0 and hand `tools` to HoverAdjustEntry on enter and leave.
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Opacity = open ? 1 : 0 };
        tools.Children.Add(AdjustTool("Icon.Eye", entry.Hidden ? "보이기(지금 빠져 있음)" : "숨기기 · 빼고 굽는다", () => ToggleAdjustHidden(index)));
        tools.Children.Add(AdjustTool("Icon.Trash", "이 조정 빼기", () => RemoveAdjust(index)));
        DockPanel.SetDock(tools, Dock.Right);
        head.Children.Add(tools);

        var percent = new TextBlock
        {
            FontFamily = ValueFont,
            FontSize = 10.5,
            Foreground = AdjDim,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Text = amount < 100 ? amount + "%" : "",
        };
        DockPanel.SetDock(percent, Dock.Right);
        head.Children.Add(percent);

        head.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = entry.Hidden ? AdjDim : open ? Brushes.White : Frozen(Color.FromRgb(214, 214, 211)),
            FontWeight = open ? FontWeights.SemiBold : FontWeights.Normal,
        });
        body.Children.Add(head);

        if (!open)
        {
            body.Children.Add(new TextBlock
            {
                Text = AdjustSummary(entry),
                FontFamily = ValueFont,
                FontSize = 10.5,
                Foreground = AdjDim,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, -2, 0, 4),
            });

            // The fill width cannot be known before layout, so the amount rides in Tag and
            // FitAmountFill runs each time the track is resized.
            var track = new Grid { Height = 2, Margin = new Thickness(0, 0, 0, 2) };
            track.Children.Add(new Border { Background = AmountTrack, CornerRadius = new CornerRadius(1) });
            track.Children.Add(new Border
            {
                Background = AmountFill,
                CornerRadius = new CornerRadius(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Tag = amount,
            });
            track.SizeChanged += (_, _) => FitAmountFill(track);
            body.Children.Add(track);
        }

        var card = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = open ? new Thickness(10, 6, 10, 12) : new Thickness(8, 4, 8, 6),
            Margin = new Thickness(0, 0, 0, 3),
            Child = body,
            Background = open ? EntryOpen : Brushes.Transparent,
        };

        if (open)
        {
            // Each open card gets its own brush, so animating its colour touches no shared brush.
            var edge = new SolidColorBrush(Color.FromRgb(52, 52, 58));
            card.BorderBrush = edge;
            card.BorderThickness = new Thickness(1);
            // The pulsing border runs only when the system has client-area animation turned on.
            if (SystemParameters.ClientAreaAnimation)
            {
                edge.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(Color.FromRgb(60, 84, 112), TimeSpan.FromSeconds(1.3))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                });
                card.Unloaded += (_, _) => edge.BeginAnimation(SolidColorBrush.ColorProperty, null);   // 버린 카드의 시계를 멈춘다
            }

            AdjustState? state = _adjust;
            if (state != null)
            {
                // The open row makes the edit's Host and binds RowSync to this row's percent text.
                // ShowAdjustStack later checks this Host to avoid rebuilding under an edit.
                state.Host = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
                body.Children.Add(state.Host);
                state.RowSync = () => SyncAdjustEntry(state, percent);
            }
        }
        else
        {
            card.MouseEnter += (_, _) => HoverAdjustEntry(card, tools, true);
            card.MouseLeave += (_, _) => HoverAdjustEntry(card, tools, false);
            card.Cursor = Cursors.Hand;
        }

        // On the open row only the header takes clicks, so clicks inside the edit controls do not
        // reach OnAdjustEntryUp; collapsed rows react anywhere on the card.
        UIElement clickTarget = open ? head : card;
        clickTarget.MouseLeftButtonUp += (_, e) => OnAdjustEntryUp(index, open, e);

        Grid.SetColumn(card, 1);
        row.Children.Add(card);
        return row;
    }

    private void OnAdjustCompareDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled keeps it from other mouse-down handlers, and capturing the
        // mouse makes sure the release reaches this button even if the pointer has left it.
        e.Handled = true;
        ShowAdjustOriginal(true);
        AdjustCompareButton.CaptureMouse();
    }

    private void OnAdjustCompareUp(object sender, MouseEventArgs e)
    {
        // Release always ends the comparison, whether or not capture was still held.
        if (AdjustCompareButton.IsMouseCaptured)
            AdjustCompareButton.ReleaseMouseCapture();
        ShowAdjustOriginal(false);
    }

    /// <summary>누르는 동안 조정 전 그림을 보여 준다.</summary>
    internal void ShowAdjustOriginal(bool on)
    {
        // Repeated calls with the current state do nothing, so presses and releases stay paired.
        if (on == _comparing)
            return;

        var (element, reason) = AdjustTarget();
        // Turning on needs a valid target with layer info; turning off always goes ahead so a
        // preview is never left stuck.
        if (on && (reason != null || LayerInfo(element) == null))
            return;

        _comparing = on;

        // During an edit with a preview bitmap, the pixels are swapped in place. The original is
        // converted once per press, cached, and dropped on release. The stride is Width * 4 for
        // four-byte BGRA pixels, so an 800 px wide image gives 3200.
        if (_adjust is { Preview: { } preview } state)
        {
            if (on && _compareOriginal == null)
                _compareOriginal = Bgra(LayerInfo(element)!.Original).Pixels;
            preview.WritePixels(new Int32Rect(0, 0, state.Width, state.Height), on ? _compareOriginal! : state.Work, state.Width * 4, 0);
            if (!on)
                _compareOriginal = null;
            if (on)
                StatusText.Text = "원본 · 떼면 조정한 그림";
            return;
        }

        // Outside an edit the board shows the original instead: the base preview for a null
        // element, otherwise the image preview for that element's file.
        if (on)
        {
            BitmapSource original = LayerInfo(element)!.Original;
            if (element == null)
                Board.ShowBasePreview(original);
            else
                Board.ShowImagePreview(element.FileId, original);
            StatusText.Text = "원본 · 떼면 조정한 그림";
            return;
        }

        // On release, passing nulls clears whichever preview was put up.
        if (element == null)
            Board.ShowBasePreview(null);
        else
            Board.ShowImagePreview(null, null);
    }

    private void OnAdjustAddClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = AdjustAddButton, Placement = PlacementMode.Bottom };
        // A local helper, so each menu line only names its header, kind and shortcut text.
        void Item(string header, ShotAdjustKind kind, string? gesture) => AddAdjustMenuItem(menu, header, kind, gesture);

        Item("Brightness/Contrast…", ShotAdjustKind.BrightnessContrast, null);
        Item("Levels…", ShotAdjustKind.Levels, "Ctrl+L");
        Item("Curves…", ShotAdjustKind.Curves, "Ctrl+M");
        Item("Exposure…", ShotAdjustKind.Exposure, null);
        menu.Items.Add(new Separator());
        Item("Hue/Saturation…", ShotAdjustKind.HueSaturation, "Ctrl+U");
        Item("Color Balance…", ShotAdjustKind.ColorBalance, "Ctrl+B");
        menu.Items.Add(new Separator());
        Item("Invert", ShotAdjustKind.Invert, "Ctrl+I");
        menu.Items.Add(new Separator());
        Item("Desaturate", ShotAdjustKind.Desaturate, "Shift+Ctrl+U");
        menu.IsOpen = true;
    }

    /// <summary>조정 카드 바깥을 누르면 조정을 확정한다.</summary>
    private void OnAdjustOutsideDown(object sender, MouseButtonEventArgs e)
    {
        // Middle-button presses, and presses made while Space is held, never commit the edit.
        if (_adjust == null || e.ChangedButton == MouseButton.Middle || Keyboard.IsKeyDown(Key.Space))
            return;

        // OriginalSource can be a non-visual content element; walking logical parents up to a
        // Visual or Visual3D gives something IsAncestorOf can accept.
        DependencyObject? source = VisualOf(e.OriginalSource as DependencyObject);
        // Clicks inside the card, or inside a popup anchored to something in the card, keep the
        // edit open.
        if (source != null && (AdjustCard.IsAncestorOf(source) || InPopup(source)))
            return;

        FinishAdjust();
    }

    private static DependencyObject? VisualOf(DependencyObject? node)
    {
        while (node != null && node is not Visual && node is not Visual3D)
            node = LogicalTreeHelper.GetParent(node);
        return node;
    }

    private bool InPopup(DependencyObject source)
    {
        DependencyObject? node = source;
        while (node != null)
        {
            // Popup content lives in its own visual tree. At the popup root the visual parent is
            // null, so the walk falls back to the logical parent to reach the Popup and its
            // PlacementTarget.
            if (node is Popup { PlacementTarget: { } target } && AdjustCard.IsAncestorOf(target))
                return true;

            node = node is Visual or Visual3D
                ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private bool AdjustKeyDown(KeyEventArgs e)
    {
        if (_adjust == null)
            return false;

        // Escape discards the edit even when focus is inside the card; other keys are left to a
        // focused control in the card.
        bool owns = AdjustOwnsKeys;
        if (e.Key == Key.Escape)
        {
            CloseAdjust();
            StatusText.Text = "조정을 버렸습니다";
            return true;
        }
        if (owns)
            return false;
        if (e.Key == Key.Enter)
        {
            FinishAdjust();
            return true;
        }

        // Alt combinations arrive as Key.System, so the real key is read from SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Space, the Windows keys and bare modifiers neither commit nor get consumed.
        if (key is Key.Space or Key.LWin or Key.RWin or >= Key.LeftShift and <= Key.RightAlt)
            return false;
        // Ctrl with 0, plus or minus also passes through without committing the edit.
        if (Keyboard.Modifiers == ModifierKeys.Control
            && key is Key.D0 or Key.NumPad0 or Key.Add or Key.Subtract or Key.OemPlus or Key.OemMinus)
            return false;

        // Any other key commits the edit but returns false, so the key is still handled after
        // this.
        FinishAdjust();
        return false;
    }

    /// <summary>
    /// True only while an edit is running and keyboard focus sits inside the adjustment card.
    /// </summary>
    internal bool AdjustOwnsKeys =>
        _adjust != null
        && VisualOf(Keyboard.FocusedElement as DependencyObject) is { } focused
        && AdjustCard.IsAncestorOf(focused);

    private bool AdjustShortcut(KeyEventArgs e)
    {
        // Shortcuts are off while the editor is typing or a text box has focus, so Ctrl+B and
        // similar stay with the text.
        if ((_editor?.IsTyping ?? false) || Keyboard.FocusedElement is TextBoxBase)
            return false;

        // Modifiers must match exactly: Ctrl+U opens Hue/Saturation, Ctrl+Shift+U opens
        // Desaturate, and Ctrl+Alt+L matches nothing.
        ShotAdjustKind? kind = (Keyboard.Modifiers, e.Key) switch
        {
            (ModifierKeys.Control, Key.L) => ShotAdjustKind.Levels,
            (ModifierKeys.Control, Key.M) => ShotAdjustKind.Curves,
            (ModifierKeys.Control, Key.U) => ShotAdjustKind.HueSaturation,
            (ModifierKeys.Control, Key.B) => ShotAdjustKind.ColorBalance,
            (ModifierKeys.Control, Key.I) => ShotAdjustKind.Invert,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.U) => ShotAdjustKind.Desaturate,
            _ => null,
        };
        if (kind is not { } chosen)
            return false;

        OpenAdjust(chosen);
        return true;
    }
}
