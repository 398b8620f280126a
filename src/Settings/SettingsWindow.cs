/*
 * Builds the settings window with a page list docked left, a status line docked at the bottom and
 * a body that fills the rest. Each list item carries its page builder in Tag and the SettingsPage
 * name in Uid; selecting an item runs the builder, and ShowPage selects by Uid. Edits on the
 * general page are written through CommonSettings first. CommonChanged then reloads the hotkey
 * relay and posts a settings signal, and Say reports the outcome in the status line and through
 * the host.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AX.Base.UI;

/// <summary>설정 창 — 공통 쪽(저장 폴더·단축키), 도구 쪽, 정보 쪽.</summary>
public sealed class SettingsWindow : Window
{
    readonly CommonSettingsHost _host;
    readonly ListBox _pages = new() { Width = 150, BorderThickness = new Thickness(0), Padding = new Thickness(0, 8, 0, 0), Background = AxMessage.Back, Foreground = AxMessage.Text };
    readonly ContentControl _body = new() { Margin = new Thickness(20, 16, 20, 16) };
    readonly TextBlock _status = new() { Margin = new Thickness(20, 0, 20, 10), Foreground = AxMessage.Muted, TextWrapping = TextWrapping.Wrap };

    public SettingsWindow(CommonSettingsHost host)
    {
        _host = host;
        Title = "설정";
        Width = 640;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = AxMessage.Back;   // 알림·이름 창과 같은 어두운 색 — 체크 상자는 테마가 검은 글자를 박아 둔다
        Foreground = AxMessage.Text;
        // An implicit style keyed by type, so it applies to every CheckBox in this window that
        // sets no style of its own.
        Resources.Add(typeof(CheckBox), new Style(typeof(CheckBox)) { Setters = { new Setter(ForegroundProperty, AxMessage.Text) } });
        _pages.Items.Add(Page("일반", SettingsPage.General, BuildGeneral));
        // The tool page is tagged Shot whatever its title; without ISettingsHost there is no such
        // item, and ShowPage(Shot) opens the first page instead.
        if (host is ISettingsHost tool) _pages.Items.Add(Page(tool.ToolPageTitle, SettingsPage.Shot, tool.BuildToolPage));
        _pages.Items.Add(Page("정보", SettingsPage.About, BuildAbout));
        // Each selection calls the builder anew, so a page shows the current settings and earlier
        // controls are discarded; until something is selected the body stays empty.
        _pages.SelectionChanged += (_, _) =>
        {
            if (_pages.SelectedItem is ListBoxItem { Tag: Func<FrameworkElement> build })
                _body.Content = new ScrollViewer { Content = build(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        };
        // Order matters: the last child added fills whatever the docked list and status line
        // leave, so _body goes in last.
        var root = new DockPanel();
        DockPanel.SetDock(_pages, Dock.Left);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_pages);
        root.Children.Add(_status);
        root.Children.Add(_body);
        Content = root;
    }

    /// <summary>그 쪽을 엽니다 — 없는 쪽이면 첫 쪽.</summary>
    public void ShowPage(SettingsPage page) =>
        _pages.SelectedItem = _pages.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Uid == page.ToString()) ?? _pages.Items[0];

    static ListBoxItem Page(string title, SettingsPage page, Func<FrameworkElement> build) =>
        new() { Content = title, Uid = page.ToString(), Tag = build, Padding = new Thickness(16, 6, 16, 6) };

    /// <summary>공통 설정이 바뀐 것을 단축키와 다른 AX 도구에 알립니다.</summary>
    void CommonChanged()
    {
        // With no relay only the signal is sent; Reload re-reads the shortcuts through the relay's
        // own delegate.
        _host.Relay?.Reload();
        ToolSignal.Post(ToolSignalKind.SettingsChanged);
    }

    void Say(string text)
    {
        // Each message goes both to this window's status line and through the host.
        _status.Text = text;
        _host.Tell(text);
    }

    /// <summary>공통 쪽 — 저장 폴더, 단축키 줄, 단축키 강제.</summary>
    FrameworkElement BuildGeneral()
    {
        var common = _host.Common;
        var panel = new StackPanel();
        panel.Children.Add(Heading("저장 폴더"));
        var folder = new TextBlock { Text = common.ShotDirectory, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var change = AxMessage.Button("바꾸기…", AxMessage.Field);
        change.Click += (_, _) =>
        {
            // A folder that no longer exists is not offered as the starting point, so the dialog
            // chooses its own.
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "저장 폴더", InitialDirectory = Directory.Exists(common.ShotDirectory) ? common.ShotDirectory : null };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                common.SetShotDirectory(dialog.FolderName);
                // Shows the value read back from the settings, not the dialog's text; if saving
                // throws, the label, signal and notice are skipped and the old path stays shown.
                folder.Text = common.ShotDirectory;
                CommonChanged();
                Say("저장 폴더를 바꿨습니다 · " + common.ShotDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { Say("이 폴더에는 저장할 수 없습니다 · " + ex.Message); }
        };
        var folderRow = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        // Docked before the path text is added, so the text takes the rest of the row and trims
        // with an ellipsis.
        DockPanel.SetDock(change, Dock.Right);
        folderRow.Children.Add(change);
        folderRow.Children.Add(folder);
        panel.Children.Add(folderRow);

        panel.Children.Add(Heading("단축키"));
        panel.Children.Add(new TextBlock
        {
            Text = "칸을 누르고 새 키를 누릅니다 · Delete 는 기본 키로", Foreground = AxMessage.Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 8),
        });
        // Groups appear in the order in which their first row appears in ShortcutRows.
        foreach (var group in _host.ShortcutRows.GroupBy(s => s.Group))
        {
            panel.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) });
            foreach (var def in group) panel.Children.Add(ShortcutRow(def));
        }
        var force = new CheckBox
        {
            Content = "어디서나 찍는 단축키를 다른 프로그램보다 먼저 받기", IsChecked = common.ForceHotkeys, Margin = new Thickness(0, 12, 0, 0),
            ToolTip = "다른 프로그램이 같은 키를 쥐고 있어도 이 키는 캡처로 씁니다",
        };
        force.Click += (_, _) =>
        {
            try
            {
                common.SetForceHotkeys(force.IsChecked == true);
                CommonChanged();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Click has already toggled the box, so on failure it is set back to the stored
                // value.
                force.IsChecked = common.ForceHotkeys;
                Say("설정을 저장하지 못했습니다 · " + ex.Message);
            }
        };
        panel.Children.Add(force);
        return panel;
    }

    /// <summary>단축키 한 줄 — 칸에서 누른 키 조합이 곧 새 키입니다.</summary>
    FrameworkElement ShortcutRow(ShortcutDef def)
    {
        var box = new TextBox { Width = 160, IsReadOnly = true, IsReadOnlyCaretVisible = false, Text = _host.Common.ShortcutFor(def.Id), Background = AxMessage.Field, Foreground = AxMessage.Text };
        box.PreviewKeyDown += (_, e) =>
        {
            // Every key is consumed, so even Tab or Enter becomes the new shortcut instead of
            // acting on the box.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key; // 한글 입력 상태의 글쇠
            // A modifier alone is ignored; the row waits for the key that completes the
            // combination.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
                return;
            var mods = Keyboard.Modifiers;
            // Delete with no modifier restores def.Default, while Ctrl+Delete is recorded as a
            // shortcut. For example, Ctrl+Shift+S becomes new ShortcutKey(true, true, false,
            // false, "S") in its string form.
            var text = key == Key.Delete && mods == ModifierKeys.None ? def.Default
                : new ShortcutKey(mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt),
                    mods.HasFlag(ModifierKeys.Windows), key.ToString()).ToString();
            try
            {
                // Saved before the relay reload and the box update, so a failed save leaves the
                // old text showing.
                _host.Common.SetShortcut(def.Id, text);
                CommonChanged();
                box.Text = text;
                Say($"{def.Name} · {text}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Say("설정을 저장하지 못했습니다 · " + ex.Message); }
        };
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(box, Dock.Right);
        row.Children.Add(box);
        row.Children.Add(new TextBlock { Text = def.Name, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    FrameworkElement BuildAbout()
    {
        var about = _host.About;
        return new StackPanel
        {
            Children =
            {
                new TextBlock { Text = about.Name, FontSize = 22, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = "판 " + about.Version, Margin = new Thickness(0, 4, 0, 0) },
            },
        };
    }

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
}
