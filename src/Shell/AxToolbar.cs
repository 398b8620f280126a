using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Glyph = System.Windows.Shapes.Path;

namespace AX.Ui;

/// <summary>아이콘·체크·단축키 글자가 있는 메뉴 줄.</summary>
public static class AxToolbar
{
    /// <summary>icon 은 그림 자원 키("Icon.*") — 메뉴가 붙는 창의 자원에서 찾는다. check 가 있으면 체크 표시.</summary>
    public static MenuItem MenuLine(string header, string? icon, Action run, bool? check = null, string? shortcut = null)
    {
        var item = new MenuItem { Header = header, InputGestureText = shortcut ?? "", IsChecked = check == true };
        if (icon is not null)
        {
            var glyph = new Glyph { Width = 14, Height = 14 };
            glyph.SetResourceReference(Glyph.DataProperty, icon);
            glyph.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Icon");
            item.Icon = glyph;
        }
        item.Click += (_, e) => { if (ReferenceEquals(e.OriginalSource, item)) run(); };
        return item;
    }
}
