using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EVRARO.Shot;
using WpfPath = System.Windows.Shapes.Path;

namespace EVRARO;
#pragma warning disable CA1416

/// <summary>ShotWindow · 도구 줄과 전경·배경 색 칸</summary>
public partial class ShotWindow
{
    private void BuildToolStrip()
    {
        foreach (var (tool, label, tip, key) in Tools)
        {
            // A divider goes in before each of these three tools, so moving one of them in Tools
            // also moves where the strip breaks.
            if (tool is ShotTool.Ellipse or ShotTool.Move or ShotTool.Eraser)
            {
                ToolStrip.Children.Add(Divider());
            }
            var group = GroupOf(tool);
            if (group != null)
            {
                // Every tool in a group points at its owner's button, so
                // _toolButtons[_editor.Tool] in SyncTools always finds a key. The owner must come
                // first in Tools.
                if (tool != group[0])
                {
                    _toolButtons[tool] = _toolButtons[group[0]];
                    continue;
                }
                var grouped = GroupRadio(group);
                _toolButtons[tool] = grouped;
                ToolStrip.Children.Add(grouped);
                continue;
            }
            var radio = ToolRadio(label, $"{tip} · {key}");
            // 같은 도구를 다시 고르면 Checked 가 안 움직여 캔버스에 아무 일도 안 난다
            // 그래서 Checked = 새로 고른 것, Click = 고른 도구를 다시 누른 것으로 갈랐다
            radio.Checked += (_, _) => { if (_syncingTool) { return; } _toolJustPicked = true; if (tool == ShotTool.Crop) { _editor!.ToggleCrop(); SyncTools(); } else { _editor!.PickTool(tool); } };
            // One press raises Checked and then Click. The flag swallows that first Click, so a
            // newly chosen tool is not picked twice and Crop is not toggled back off.
            radio.Click += (_, _) => { if (_toolJustPicked) { _toolJustPicked = false; return; } if (_editor!.Tool != tool) { return; } if (tool == ShotTool.Crop) { _editor!.ToggleCrop(); } else { _editor!.PickTool(tool); } };
            _toolButtons[tool] = radio;
            ToolStrip.Children.Add(radio);
        }
        // The colour chips go after every tool button, so they sit at the end of the strip.
        ToolStrip.Children.Add(BuildColorChips());
        SyncTools();
    }

    /// <summary>색 줄 왼쪽 끝의 전경·배경 칸과 기본 색·바꾸기 단추를 한 덩어리로 만든다</summary>
    private UIElement BuildColorChips()
    {
        var box = new Canvas { Width = 32, Height = 37, Margin = new Thickness(0, 8, 0, 0) };
        var back = Chip(out var backChip, 24);
        var fore = Chip(out var foreChip, 24);
        _foreChip = foreChip;
        _backChip = backChip;
        // The real click handlers are added below, because they need the button variable, which
        // does not exist yet inside this call.
        var backButton = Flat(back, "배경색", "배경색 · 눌러서 고르기 · Ctrl+Delete 로 채우기", () => { });
        var foreButton = Flat(fore, "전경색", "전경색 · 눌러서 고르기 · Alt+Delete 로 채우기 · 페인트 버킷 · 다음에 그릴 선 색", () => { });
        backButton.Click += (_, _) => OpenColorChip(false, backButton);
        foreButton.Click += (_, _) => OpenColorChip(true, foreButton);
        // Canvas draws children in the order they are added, so the background chip goes in first
        // and the foreground chip overlaps it.
        Place(backButton, 11, 24);
        Place(foreButton, 3, 11);
        var resetGlyph = new Canvas { Width = 9, Height = 9 };
        resetGlyph.Children.Add(new Border { Width = 6, Height = 6, Background = Brushes.Black, BorderBrush = Brushes.White, BorderThickness = new Thickness(1) });
        resetGlyph.Children.Add(new Border { Width = 6, Height = 6, Background = Brushes.White });
        Canvas.SetLeft(resetGlyph.Children[0], 3);
        Canvas.SetTop(resetGlyph.Children[0], 3);
        Place(Flat(resetGlyph, "기본 색", "기본 색(전경 흰색 · 배경 검정) · D", () => _editor?.ResetColors()), 3, 0);
        var swap = new WpfPath { Data = System.Windows.Media.Geometry.Parse("M3,7H14A6,6 0 0 1 20,13V21 M7,3L3,7L7,11 M16,17L20,21L24,17"), Width = 9, Height = 9, Stretch = Stretch.Uniform, Stroke = (System.Windows.Media.Brush)FindResource("EdIcon"), StrokeThickness = 1.1 };
        Place(Flat(swap, "전경색 배경색 바꾸기", "전경색 ↔ 배경색 · X", () => _editor?.SwapColors()), 19, 0);
        SyncColorChips();
        return box;

        void Place(UIElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            box.Children.Add(element);
        }

        // The template is only a ContentPresenter, so the button has no chrome. The transparent
        // Border makes the whole face clickable. Focusable = false keeps keyboard focus, and so
        // the shortcuts, where it was.
        static Button Flat(UIElement face, string name, string tip, Action click)
        {
            var button = new Button
            {
                Content = new Border { Background = Brushes.Transparent, Child = face },
                Padding = new Thickness(0), MinHeight = 0, MinWidth = 0, Focusable = false,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tip,
                Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
                },
            };
            // The face is only a picture, so the automation name gives the button its label.
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) => click();
            return button;
        }
    }
    /// <summary>두 색 칸과 색 독을 편집기의 색에 맞춘다</summary>
    private void SyncColorChips()
    {
        // This is also called before the chips or the editor exist, and then does nothing.
        if (_editor == null || _foreChip == null || _backChip == null)
        {
            return;
        }
        _foreChip.Background = new SolidColorBrush(ShotPainter.ToColor(_editor.ForegroundColor));
        _backChip.Background = new SolidColorBrush(ShotPainter.ToColor(_editor.BackgroundColor));
        SyncColorDock();
    }
}
#pragma warning restore CA1416
