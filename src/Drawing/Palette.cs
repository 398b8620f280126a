/*
 * Builds the pieces of the colour picker: a hue strip brush and a saturation/brightness pad made
 * of three stacked layers. It also adds a Palette overload that converts WPF colours to HSV.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVRARO.Shot;

public static partial class Palette
{
    /// <summary>WPF 색을 HSV 로</summary>
    public static (double H, double S, double V) ToHsv(Color c) => ToHsv(c.R, c.G, c.B);
}

/// <summary>색 고르기 칸 · 채도·밝기 판과 색상 띠</summary>
public static class ColorSpectrum
{
    /// <summary>색상 띠의 붓 · 빨강에서 한 바퀴 · 세로면 아래가 0°, 위로 갈수록 커진다</summary>
    public static LinearGradientBrush HueBrush(bool vertical)
    {
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = vertical ? new(0, 1) : new(1, 0) };
        // Seven stops at 0°, 60° … 360° begin and end on red. When vertical, hue runs 360 down to
        // 0, so offset 1 at the bottom is 0°.
        for (var i = 0; i <= 6; i++)
        {
            var (r, g, b) = Palette.FromHsv(vertical ? 360 - i * 60 : i * 60, 1, 1);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(r, g, b), i / 6.0));
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>채도(가로)·밝기(세로) 판 · 바탕은 hue 붓</summary>
    public static Grid Pad(double width, double height, SolidColorBrush hue, Thickness margin)
    {
        var pad = new Grid { Width = width, Height = height, Margin = margin, Cursor = System.Windows.Input.Cursors.Cross };
        pad.Children.Add(new Border { Background = hue });
        // Layer order matters. The hue fill sits at the bottom, white fading to transparent
        // left-to-right lowers saturation toward the left, and transparent fading to black
        // top-to-bottom lowers brightness toward the bottom.
        pad.Children.Add(new Border { Background = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), 0) });
        pad.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, 90) });
        return pad;
    }
}
