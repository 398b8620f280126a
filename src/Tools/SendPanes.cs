/*
 * Builds a send menu with one entry per tool in ToolTable except the one with id "axi", and opens
 * it when Ctrl+Shift+Enter is pressed inside a registered pane. A window is hooked once with
 * Watch, then each pane is added with a function giving its chosen paths. That function is called
 * only when the key is pressed, so the menu reflects the choice at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AX.Tools;

public sealed partial class ToolLauncher
{
    static partial void AllowForeground() => AllowSetForegroundWindow(-1);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>"보내기" 메뉴 — 실행 파일 옆에 있는 다른 AX 도구마다 한 줄. 보낼 도구가 없으면 흐리게.</summary>
    public MenuItem SendMenu(IReadOnlyList<string> paths)
    {
        var menu = new MenuItem { Header = $"보내기 · {paths.Count}개" };
        foreach (var tool in ToolTable.All.Where(t => t.Id != "axi"))
        {
            var line = new MenuItem { Header = tool.Name };
            line.Click += async (_, _) => await SendAsync(tool, paths);
            menu.Items.Add(line);
        }
        // With no other tools the menu is still shown, but disabled.
        menu.IsEnabled = menu.Items.Count > 0;
        return menu;
    }
}

/// <summary>고른 파일을 다른 도구로 보내는 창의 칸들 — 칸 안에서 Ctrl+Shift+Enter 를 누르면 그 칸의 고른 것을 보낼 곳 메뉴가 뜬다.</summary>
public sealed class SendPanes(ToolLauncher launcher)
{
    readonly List<(FrameworkElement Pane, Func<List<string>> Paths)> _panes = [];

    public SendPanes Watch(Window window)
    {
        window.PreviewKeyDown += OnKeyDown;
        return this;
    }

    public SendPanes Add(FrameworkElement pane, Func<List<string>> paths)
    {
        _panes.Add((pane, paths));
        return this;
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
        // Panes are tested in the order they were added, and the first one holding keyboard focus
        // wins.
        if (_panes.FirstOrDefault(p => p.Pane.IsKeyboardFocusWithin) is not { Pane: { } pane } found) return;
        var paths = found.Paths();
        if (paths.Count == 0) return;
        e.Handled = true;
        new ContextMenu { Items = { launcher.SendMenu(paths) }, PlacementTarget = pane, Placement = PlacementMode.Center, IsOpen = true };
    }
}
