/*
 * Builds two horizontal button strips for a side explorer: a view-mode bar (three mode toggles, a
 * size slider between step buttons, and a more toggle) and a folder header bar. Each control is
 * created once as a get-only property and added to Children in a fixed order, which becomes the
 * left-to-right display order. The static Toggle and Step helpers build every button, so all are
 * non-focusable and styled through dynamic resource keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EVRARO;

/// <summary>옆 탐색기 아래의 보기 막대 · 보기 방식 세 단추, 크기 막대와 그 단추, 더 고르기</summary>
public sealed class ViewModeBar : StackPanel
{
    public ToggleButton Tiles { get; } = Toggle("▦", "Tiles", "카드 보기");
    public ToggleButton List { get; } = Toggle("☰", "List", "목록 보기");
    public ToggleButton Columns { get; } = Toggle("▤", "Columns", "칼럼 보기");
    public Button Down { get; } = Step("−", "-1", "작게");
    /// <summary>
    /// No Minimum or Maximum is set here, so the Slider keeps WPF's default 0 to 10 range until
    /// something else changes it.
    /// </summary>
    public Slider Size { get; } = new() { Width = 72, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0), Focusable = false };
    public Button Up { get; } = Step("+", "1", "크게");
    public ToggleButton More { get; } = Toggle("⋯", null, "더 고르기");

    public ViewModeBar()
    {
        Orientation = Orientation.Horizontal;
        foreach (UIElement part in new UIElement[] { Tiles, List, Columns, Down, Size, Up, More }) Children.Add(part);
    }

    internal static ToggleButton Toggle(string glyph, string? tag, string tip)
    {
        var button = new ToggleButton { Content = glyph, Tag = tag, ToolTip = tip, Focusable = false };
        // A resource reference rather than a direct Style lookup, so the button picks up the style
        // by key and follows later changes to that resource.
        button.SetResourceReference(StyleProperty, "PropButton");
        return button;
    }

    internal static Button Step(string glyph, string? tag, string tip)
    {
        // The fixed width of 22 applies only to step buttons; toggles size to their content.
        var button = new Button { Content = glyph, Tag = tag, ToolTip = tip, Focusable = false, Width = 22 };
        button.SetResourceReference(StyleProperty, "PropAct");
        return button;
    }
}

/// <summary>옆 탐색기 머리의 도구 · 사진/영상 고르기, 최근 폴더만, 펼치기/접기, 새 폴더</summary>
public sealed class FolderHeadTools : StackPanel
{
    public ToggleButton Image { get; } = ViewModeBar.Toggle("사진", "image", "사진 · 캔버스 보이기");
    public ToggleButton Video { get; } = ViewModeBar.Toggle("영상", "video", "영상 보이기");
    public ToggleButton Latest { get; } = ViewModeBar.Toggle("최근", null, "최근 폴더만 펼쳐 두기");
    public Button Fold { get; } = ViewModeBar.Step("⊞", null, "펼치기");
    public Button NewFolder { get; } = ViewModeBar.Step("+", null, "새 폴더");

    public FolderHeadTools()
    {
        Orientation = Orientation.Horizontal;
        foreach (UIElement part in new UIElement[] { Image, Video, Latest, Fold, NewFolder }) Children.Add(part);
    }

    /// <summary>최근 폴더만 단추의 켜짐을 설정에 맞춘다</summary>
    public void ShowLatest(bool on) => Latest.IsChecked = on;

    /// <summary>펼칠 것이 없으면 접기 단추, 있으면 펼치기 단추로 보인다</summary>
    public void ShowFold(bool fold)
    {
        // The initial ⊞ from the Fold property matches ShowFold(false), so the button starts in
        // the expand state.
        Fold.Content = fold ? "⊟" : "⊞";
        Fold.ToolTip = fold ? "모두 접기" : "한 단계 더 펼치기";
    }
}
