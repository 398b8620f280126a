using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AX.Ui;

/// <summary>창의 메뉴 막대 — 제목줄이 남긴 자리가 모자라면 햄버거 단추 하나로 접힌다.
/// 메뉴가 열려 키를 쥔 동안(Parked) 창의 단축키는 비켜 선다.</summary>
public sealed class ToolMenuBar
{
    private readonly Menu _bar;
    private readonly Menu _burger;
    private double _full;
    private bool _parked;

    public ToolMenuBar(Window owner, Menu bar, Menu burger)
    {
        _bar = bar;
        _burger = burger;
        foreach (var menu in new[] { bar, burger })
        {
            menu.AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler((_, _) => Park()));
            menu.AddHandler(MenuItem.SubmenuClosedEvent, new RoutedEventHandler((_, _) => owner.Dispatcher.InvokeAsync(Park)));
            menu.IsKeyboardFocusWithinChanged += (_, _) => Park();
        }
    }

    /// <summary>단축키 id 를 보이는 글자로 바꾼다.</summary>
    public Func<string, string?>? ShortcutText { get; init; }

    /// <summary>메뉴가 키를 쥐거나 놓을 때.</summary>
    public event Action<bool>? Parked;

    /// <summary>가장 최근에 만든 묶음 — 묶음 안에 줄을 더하는 도우미가 쓴다.</summary>
    public MenuItem? LastGroup { get; private set; }

    /// <summary>맨 윗줄 메뉴 — 막대에서는 Alt 글자 키를 단다.</summary>
    public static MenuItem Top(string header, bool accessKeys) => new() { Header = accessKeys ? "_" + header : header };

    /// <summary>고를 수 없는 제목 줄.</summary>
    public static MenuItem Heading(string text)
        => new() { Header = text, IsEnabled = false, FontWeight = FontWeights.SemiBold, Focusable = false };

    /// <summary>막대와 햄버거에 같은 메뉴를 따로 만들어 넣는다.</summary>
    public void Build(Func<bool, IEnumerable<MenuItem>> build)
    {
        _bar.Items.Clear();
        foreach (var top in build(true)) _bar.Items.Add(top);
        var root = new MenuItem { Header = "☰", ToolTip = "메뉴" };
        foreach (var top in build(false)) root.Items.Add(top);
        _burger.Items.Clear();
        _burger.Items.Add(root);
        _full = 0;
    }

    /// <summary>한 줄 — 열 때마다 쓸 수 있는지와 체크를 다시 본다. key 가 없으면 단축키 id 의 글자를 단다.</summary>
    public void Add(MenuItem parent, string header, Action run, Func<bool>? enabled, string? shortcut = null, Func<bool>? check = null, string? key = null)
    {
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = key ?? (shortcut is null ? "" : ShortcutText?.Invoke(shortcut) ?? ""),
        };
        item.Click += (_, e) => { if (ReferenceEquals(e.OriginalSource, item)) run(); };
        Refresh(parent, item, enabled, check);
        parent.Items.Add(item);
    }

    /// <summary>하위 메뉴 묶음.</summary>
    public MenuItem Group(MenuItem parent, string header, Func<bool> enabled)
    {
        var group = new MenuItem { Header = header };
        Refresh(parent, group, enabled, null);
        parent.Items.Add(group);
        return LastGroup = group;
    }

    /// <summary>열 때마다 fill 로 새로 채우는 하위 메뉴.</summary>
    public void Sub(MenuItem parent, string header, Action<MenuItem> fill)
    {
        var sub = new MenuItem { Header = header };
        sub.Items.Add(new MenuItem());
        parent.SubmenuOpened += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, parent)) return;
            sub.Items.Clear();
            fill(sub);
            sub.IsEnabled = sub.Items.Count > 0;
        };
        parent.Items.Add(sub);
    }

    /// <summary>조건 없이 누르는 줄.</summary>
    public MenuItem Plain(string header, Action run, bool enabled = true, string? tip = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled, ToolTip = tip };
        item.Click += (_, e) => { if (ReferenceEquals(e.OriginalSource, item)) run(); };
        return item;
    }

    /// <summary>남은 폭에 막대가 다 들어가면 막대를, 아니면 햄버거를 보인다.</summary>
    public void Fit(double room)
    {
        if (_bar.Visibility == Visibility.Visible)
        {
            _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _full = _bar.DesiredSize.Width;
        }
        bool fits = _full <= Math.Max(0, room);
        _bar.Visibility = fits ? Visibility.Visible : Visibility.Collapsed;
        _burger.Visibility = fits ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Refresh(MenuItem parent, MenuItem item, Func<bool>? enabled, Func<bool>? check)
        => parent.SubmenuOpened += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, parent)) return;
            item.IsEnabled = enabled?.Invoke() ?? true;
            if (check is not null) item.IsChecked = check();
        };

    private void Park()
    {
        bool parked = _bar.IsKeyboardFocusWithin || _burger.IsKeyboardFocusWithin || Open(_bar) || Open(_burger);
        if (parked == _parked) return;
        _parked = parked;
        Parked?.Invoke(parked);
    }

    private static bool Open(Menu menu) => menu.Items.OfType<MenuItem>().Any(i => i.IsSubmenuOpen);
}
