using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WKey = System.Windows.Input.Key;

namespace AX.Base;

public readonly partial record struct ShortcutKey
{
    /// <summary>WPF 의 키.</summary>
    public WKey WpfKey => Enum.TryParse<WKey>(Key, true, out var k) ? k : WKey.None;

    public ModifierKeys Modifiers =>
        (Ctrl ? ModifierKeys.Control : 0) | (Shift ? ModifierKeys.Shift : 0) | (Alt ? ModifierKeys.Alt : 0) | (Win ? ModifierKeys.Windows : 0);

    /// <summary>눌린 키가 이 조합인지.</summary>
    public bool Matches(KeyEventArgs e) => WpfKey != WKey.None
        && (e.Key == WKey.System ? e.SystemKey : e.Key == WKey.ImeProcessed ? e.ImeProcessedKey : e.Key) == WpfKey && Keyboard.Modifiers == Modifiers;

    /// <summary>글자 칸 안의 탭 — 단축키가 가로채지 않습니다.</summary>
    public static bool IsTextTab(KeyEventArgs e) => e.Key == WKey.Tab && Keyboard.FocusedElement is TextBoxBase or PasswordBox;
}
