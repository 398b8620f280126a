namespace EVRARO;

using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// 창을 닫아도 AXI 가 도는 방식 — 트레이에 상주한다.
// 단축키는 창이 닫혀 있어도 살아 있다 — 도는 표시가 없으면 기능이 사라진 것으로 보인다.

public static class ShotTray
{
    static NotifyIcon? _icon;

    /// <summary>
    /// True from Start until Stop, and false in a second instance where Start returned early.
    /// </summary>
    public static bool Active => _icon is not null;

    // 도는 표시 — 꺼지지 않았고 여기 있다는 신호. 단축키까지 함께 적는다 (고정값이 아니라 그릇에서 읽는다).
    static string CaptureKey => ShotHost.Common.ShortcutFor("shot.capture");
    static string Hint => "AXI — 이미지 캡처 · " + CaptureKey;

    // 설정 창에서 단축키를 바꾸면 풍선 설명도 바뀐 키를 따른다.
    static void ShowKey()
    {
        // The icon is read once because Stop can null _icon before the queued action runs.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { var icon = _icon; if (icon is not null) icon.Text = Hint; });
    }

    // 이미 켜져 있으면 아무 일도 하지 않는다 (중복 실행한 둘째 인스턴스).
    public static void Start(Action capture)
    {
        if (_icon is not null) return;

        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),   // 흰 바탕 메뉴는 어두운 앱과 따로 논다
            ShowImageMargin = false,
        };
        menu.Items.Add(Line("AXI 열기", Open, bold: true));
        // The capture delegate is called on each click, not when the menu is built.
        menu.Items.Add(Line("영역 캡처", () => capture()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Line("끝내기", Quit));

        _icon = new NotifyIcon
        {
            Icon = AppIcon(),
            Text = Hint,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A left click opens the window, and the context menu keeps the right click.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Open(); };

        // 그릇(Settings 창)에서 단축키가 바뀌면 풍선 설명을 새로 쓴다.
        ShotHost.Common.Changed += ShowKey;
    }

    public static void Stop()
    {
        if (_icon is null) return;
        // Unsubscribed before disposal so that settings changes stop reaching this tray.
        ShotHost.Common.Changed -= ShowKey;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }

    // 꺼지지 않았다는 외침 — 한 번만 한다 (거슬리는 풍선은 사라졌을 때 보인다).
    public static void NoteHidden()
    {
        if (_icon is null || ShotHost.Shot.ShotTrayTold) return;
        // The flag is written before the balloon shows. If the write fails, the balloon still
        // shows and may appear again in a later session.
        try { ShotHost.Shot.SetShotTrayTold(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _icon.ShowBalloonTip(4000, "AXI 는 트레이에서 계속 돕니다", CaptureKey + " 로 언제든 찍습니다 · 끝내려면 트레이 아이콘 → 끝내기", ToolTipIcon.None);
    }

    public static void Say(string text)
    {
        _icon?.ShowBalloonTip(6000, "AXI", text, ToolTipIcon.None);
    }

    static void Open()
    {
        // Menu clicks run on the WPF dispatcher. Without an Application, nothing happens.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ShotHost.Show(null));
    }
    static void Quit() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ShotHost.QuitAsync());

    // 어두운 메뉴의 글자·간격 — 기본값은 흰 바탕에 검은 글자라 앱과 따로 논다/너무 빽빽하다.
    static ToolStripMenuItem Line(string text, Action act, bool bold = false)
    {
        var item = new ToolStripMenuItem(text)
        {
            ForeColor = Color.FromArgb(0xe9, 0xec, 0xef),
            Padding = new Padding(4, 3, 4, 3),
        };
        if (bold) item.Font = new Font(item.Font, FontStyle.Bold);
        item.Click += (_, _) => act();
        return item;
    }

    // 껍질에 박힌 창 아이콘을 그 자리에서 가져온다 — 창 OS 아이콘과 같은 그림이다.
    //   개발은 아이콘만 파랑으로 갈아엎는다.
    static Icon AppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (path is not null)
            {
                var embedded = Icon.ExtractAssociatedIcon(path);
                if (embedded is not null)
                {
                    if (!BuildInfo.IsDev) return embedded;
                    using var blue = embedded.ToBitmap();
                    DevBlue(blue);
                    return Icon.FromHandle(blue.GetHicon());
                }
            }
        }
        catch (Exception e) when (e is ArgumentException or IOException or ExternalException) { }
        // Used when the executable has no icon or extraction fails.
        return SystemIcons.Application;
    }

    // 어두운 바탕 어떤 색이든 파랑으로 — 밝은 바탕은 파랑쪽으로 당겨 WPF Dev 아이콘과 비슷해지게 (그림자 색까지 맞는다).
    public static void DevBlue(Bitmap bitmap)
    {
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                var p = bitmap.GetPixel(x, y);
                if (p.A == 0) continue;
                // Only green drives the mix. G=255 gives t=0, unchanged. G=72 or lower gives t=1,
                // the full blue 0x2f,0x80,0xed. With G≈163, t≈0.5 and green becomes about 192.
                var t = Math.Clamp((255 - p.G) / 183.0, 0, 1);    // 255(배경) → 0, 72 이하(그림자) → 1
                int Mix(int blue) => (int)Math.Round(255 + (blue - 255) * t);
                // Alpha is kept, so transparent edges stay smooth.
                bitmap.SetPixel(x, y, Color.FromArgb(p.A, Mix(0x2f), Mix(0x80), Mix(0xed)));
            }
    }

    // 어두운 메뉴 — 바탕·테두리·선택 색.
    sealed class DarkColors : ProfessionalColorTable
    {
        static readonly Color Back = Color.FromArgb(0x2b, 0x2b, 0x2b);
        static readonly Color Hover = Color.FromArgb(0x3a, 0x3a, 0x3a);
        static readonly Color Edge = Color.FromArgb(0x44, 0x44, 0x44);
        public override Color ToolStripDropDownBackground => Back;
        public override Color MenuBorder => Edge;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Edge;
        public override Color SeparatorLight => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
    }
}
