/*
 * Keeps a set of system-wide shortcuts live and calls pressed with a shortcut's id when it fires.
 * Start creates a hidden message window whose hook receives hotkey messages. Register reads the
 * current map and keeps the global, parsable entries in _keys. It then either registers each one
 * with Windows under id index+1 or, when force is on, installs one low-level keyboard hook that
 * matches keys itself. Reload and Dispose undo this through Unregister, which relies on _keys
 * still matching what Register set up.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace AX.Tools;

/// <summary>어디서나 듣는 단축키 — 살아 있는 동안 Windows 에 등록해 두고, 눌리면 그 단축키 id 로 부릅니다.
/// 강제(force)가 켜져 있으면 다른 프로그램이 쥔 키도 저수준 키보드 훅으로 가로챕니다.</summary>
public sealed class HotkeyRelay(string app, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> pressed, Func<bool> force) : IDisposable
{
    const int WmHotkey = 0x0312, WhKeyboardLl = 13, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
    const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8, ModNoRepeat = 0x4000;

    HwndSource? _source;
    IntPtr _hook;
    /// <summary>
    /// Holds the hook delegate so it is not garbage-collected while Windows still calls it through
    /// the pointer given to SetWindowsHookEx.
    /// </summary>
    LowLevelKeyboardProc? _proc;
    /// <summary>
    /// Parsed global shortcuts in registration order; a shortcut's index in this list plus one is
    /// its hotkey id.
    /// </summary>
    List<(string Id, ShortcutKey Key)> _keys = [];

    public string App { get; } = app;

    public void Start()
    {
        // A second Start is ignored, so the window and the registrations are made only once.
        if (_source is not null) return;
        _source = new HwndSource(new HwndSourceParameters(App + "-hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _source.AddHook(WndProc);
        Register();
    }

    /// <summary>바뀐 단축키를 다시 등록합니다.</summary>
    public void Reload()
    {
        Unregister();
        Register();
    }

    public void Dispose()
    {
        Unregister();
        _source?.Dispose();
        _source = null;
    }

    void Register()
    {
        if (_source is null) return;
        var map = shortcuts();
        // A missing or unparsable entry becomes a default key whose WpfKey is Key.None and is
        // dropped here, so that shortcut is simply inactive.
        _keys = [.. Shortcuts.All.Where(s => s.Global)
            .Select(s => (s.Id, Key: ShortcutKey.TryParse(map.GetValueOrDefault(s.Id), out var key) ? key : default))
            .Where(k => k.Key.WpfKey != Key.None)];
        if (force())
        {
            _proc = HookProc;
            // A thread id of zero makes the hook see keyboard input from all programs, not just
            // this one.
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
            return;
        }
        for (var i = 0; i < _keys.Count; i++)
        {
            var key = _keys[i].Key;
            var mods = (key.Ctrl ? ModControl : 0) | (key.Shift ? ModShift : 0) | (key.Alt ? ModAlt : 0) | (key.Win ? ModWin : 0);
            // Ids start at 1: the third kept shortcut is registered as id 3, and WndProc maps it
            // back to index 2.
            RegisterHotKey(_source.Handle, i + 1, mods | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key.WpfKey));
        }
    }

    void Unregister()
    {
        if (_source is not null)
            for (var i = 0; i < _keys.Count; i++) UnregisterHotKey(_source.Handle, i + 1);
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _keys = [];
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        var index = msg == WmHotkey ? (int)wParam - 1 : -1; // 다른 메시지의 wParam 은 32비트를 넘을 수 있다
        if (msg == WmHotkey && index >= 0 && index < _keys.Count)
        {
            handled = true;
            pressed(_keys[index].Id);
        }
        return IntPtr.Zero;
    }

    /// <summary>강제 모드 — 눌린 키가 단축키면 다른 프로그램에 넘기지 않고 여기서 씁니다.</summary>
    IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && (wParam == WmKeyDown || wParam == WmSysKeyDown))
        {
            var key = KeyInterop.KeyFromVirtualKey(Marshal.ReadInt32(lParam));
            bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
            bool ctrl = Down(0x11), shift = Down(0x10), alt = Down(0x12), win = Down(0x5B) || Down(0x5C);
            // Modifiers must match exactly, so with Ctrl+Shift held a Ctrl+X shortcut does not
            // fire; either Win key counts as Win.
            foreach (var (id, k) in _keys)
                if (k.WpfKey == key && k.Ctrl == ctrl && k.Shift == shift && k.Alt == alt && k.Win == win)
                {
                    // pressed runs later on the window's dispatcher so the hook returns at once;
                    // returning non-zero without calling the next hook keeps the key from other
                    // programs.
                    _source?.Dispatcher.BeginInvoke(() => pressed(id));
                    return 1;
                }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);
}
