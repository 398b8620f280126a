using System.Windows;

namespace AX.Base.UI;

/// <summary>설정 창의 쪽.</summary>
public enum SettingsPage { General, Shot, About }

/// <summary>도구마다 덧붙이는 설정 쪽.</summary>
public interface ISettingsHost
{
    string ToolPageTitle { get; }
    FrameworkElement BuildToolPage();
}

/// <summary>설정 창의 공통 쪽이 쓰는 것 — 공통 설정, 단축키 중계, 알림.</summary>
public abstract class CommonSettingsHost(CommonSettings common, Func<HotkeyRelay?> relay, Action<string> tell)
{
    public CommonSettings Common { get; } = common;
    public HotkeyRelay? Relay => relay();
    public void Tell(string text) => tell(text);
    public abstract SettingsAbout About { get; }
    /// <summary>이 도구가 보이는 단축키 줄.</summary>
    public abstract IReadOnlyList<ShortcutDef> ShortcutRows { get; }
}

/// <summary>정보 쪽 — 이름과 판.</summary>
public sealed record SettingsAbout(string Name, string Version)
{
    public static SettingsAbout For(string app) =>
        new(app.ToUpperInvariant(), System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "");
}
