/*
 * Holds the shortcut table shared by the AX tools and a key-combination value that converts to and
 * from text such as "Ctrl+Shift+A". TryParse treats every part before the last '+' as a modifier
 * and normalises the last part into a key name. ToString rebuilds the text with modifiers in the
 * fixed order Ctrl, Shift, Alt, Win, so "Shift+Ctrl+A" parses and prints as "Ctrl+Shift+A".
 */
namespace AX.Base;

/// <summary>단축키 하나의 정의 — 설정 창의 줄과 기본 키, 어디서나 듣는 키인지.</summary>
public sealed record ShortcutDef(string Id, string Group, string Name, string Default, bool Global = false);

/// <summary>AX 도구들이 함께 쓰는 단축키 목록.</summary>
public static class Shortcuts
{
    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        new("shot.capture", "이미지", "영역 캡처", "Ctrl+Shift+A", true),
        new("shot.lastRegion", "이미지", "지난 영역 다시 찍기", "Ctrl+Shift+Alt+A", true),
        new("inspector.panel", "창 전환", "인스펙터 펴기·접기", "Shift+Tab"),
        new("explorer.panel", "LIST EXPLORER", "목록 패널 펴기·접기", "Tab"),
    ];
}

/// <summary>"Ctrl+Shift+A" 꼴의 키 조합.</summary>
public readonly partial record struct ShortcutKey(bool Ctrl, bool Shift, bool Alt, bool Win, string Key)
{
    /// <summary>
    /// Lookup ignores case, so "del" and "DEL" both become "Delete". ToString maps back only
    /// through single-character aliases, so "OemPlus" prints as "=" but "Delete" stays "Delete".
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Del"] = "Delete", ["Esc"] = "Escape", ["Ins"] = "Insert", ["PgUp"] = "PageUp", ["PgDn"] = "PageDown",
        ["PrtSc"] = "PrintScreen", ["Backspace"] = "Back", ["Return"] = "Enter",
        ["="] = "OemPlus", ["-"] = "OemMinus", [","] = "OemComma", ["."] = "OemPeriod",
    };

    /// <summary>글을 키 조합으로 읽습니다 — 키가 없거나 모르는 수식키면 false.</summary>
    public static bool TryParse(string? text, out ShortcutKey key)
    {
        key = default;
        // Null text becomes empty. Split always returns at least one part, so parts[^1] exists.
        // "Ctrl+" and "" both leave an empty last part and return false.
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        var name = parts[^1];
        if (name.Length == 0) return false;
        bool ctrl = false, shift = false, alt = false, win = false;
        // An empty modifier, as in "Ctrl++A", reaches the default case and fails the whole parse.
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                case "win": win = true; break;
                default: return false;
            }
        }
        // Worked cases: "esc" becomes "Escape" through the alias, "7" becomes "D7", and "f5"
        // becomes "F5". Any other name containing something other than an ASCII letter or digit
        // becomes "" and is rejected.
        name = Aliases.TryGetValue(name, out var alias) ? alias
            : name.Length == 1 && char.IsAsciiDigit(name[0]) ? "D" + name
            : name.All(char.IsAsciiLetterOrDigit) ? char.ToUpperInvariant(name[0]) + name[1..] : "";
        if (name.Length == 0) return false;
        key = new(ctrl, shift, alt, win, name);
        return true;
    }

    public override string ToString()
    {
        var key = Key;
        // This reverses the digit rule in TryParse, so Key "D7" prints as "7".
        var name = key is ['D', var d] && char.IsAsciiDigit(d) ? d.ToString()
            : Aliases.FirstOrDefault(a => a.Value == key && a.Key.Length == 1).Key ?? key;
        return (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + (Win ? "Win+" : "") + name;
    }
}
