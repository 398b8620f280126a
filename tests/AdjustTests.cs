/*
 * Checks the adjustment pipeline one pixel at a time: each test builds a ShotAdjustment, pushes it
 * through ShotAdjust.Apply by way of Run, and compares the channels with hand-worked values. The
 * last few tests turn to the helpers behind the adjustment panel: the automatic range taken from a
 * histogram, room for a new curve handle, and the histogram itself.
 */
namespace Axi.Tests;

public sealed class AdjustTests
{
    /// <summary>한 화소(BGRA)에 조정 하나를 걸어 R·G·B 를 돌려준다.</summary>
    static (int R, int G, int B) Run(ShotAdjustment a, int r, int g, int b)
    {
        // Bytes go in B, G, R, A order, so red sits at index 2; the alpha check after Apply
        // confirms the fourth byte comes back untouched.
        byte[] px = [(byte)b, (byte)g, (byte)r, 255];
        ShotAdjust.Apply(px, [new ShotAdjustLayer(a)]);
        Assert.Equal(255, px[3]);
        return (px[2], px[1], px[0]);
    }

    static int Gray(ShotAdjustment a, int v) => Run(a, v, v, v).R;

    [Fact]
    public void InvertFlipsEveryChannel() =>
        Assert.Equal((255, 127, 0), Run(new(ShotAdjustKind.Invert), 0, 128, 255));

    [Fact]
    public void BrightnessKeepsBlackAndWhiteUnlessLegacy()
    {
        var bright = new ShotAdjustment(ShotAdjustKind.BrightnessContrast) { Brightness = 100 };
        Assert.Equal([0, 255], new[] { Gray(bright, 0), Gray(bright, 255) });
        Assert.True(Gray(bright, 128) > 128);
        // With Legacy set, brightness is added straight on, so black 0 comes out as 100 instead of
        // staying fixed.
        Assert.Equal(100, Gray(bright with { Legacy = true }, 0));
    }

    [Fact]
    public void ContrastSpreadsAroundTheMiddle()
    {
        var more = new ShotAdjustment(ShotAdjustKind.BrightnessContrast) { Contrast = 100 };
        Assert.Equal([0, 255], new[] { Gray(more, 60), Gray(more, 200) });
    }

    [Fact]
    public void LevelsStretchTheInputRange()
    {
        var levels = new ShotAdjustment(ShotAdjustKind.Levels) { InBlack = 50, InWhite = 200 };
        // 125 lies halfway into the 50 to 200 input range: (125 − 50) / 150 × 255 = 127.5, which
        // rounds to 128, while inputs at or past either end clip to 0 and 255.
        Assert.Equal([0, 0, 128, 255, 255], new[] { 0, 50, 125, 200, 255 }.Select(v => Gray(levels, v)));
        Assert.Equal(50, Gray(levels with { InBlack = 0, InWhite = 255, OutBlack = 50 }, 0));
    }

    [Fact]
    public void LevelsGammaAboveOneBrightensMidtones() =>
        Assert.True(Gray(new ShotAdjustment(ShotAdjustKind.Levels).WithInGray(0, 2), 128) > 160);

    [Fact]
    public void LevelsOfOneChannelLeaveTheOthers()
    {
        // Index 1 addresses red in this call: its output top drops to 100 while green and blue
        // stay at 255.
        var red = new ShotAdjustment(ShotAdjustKind.Levels).WithOutHandles(1, 0, 100);
        Assert.Equal((100, 255, 255), Run(red, 255, 255, 255));
    }

    [Fact]
    public void CurvesPassThroughTheirHandles()
    {
        Assert.Equal((0, 128, 255), Run(new(ShotAdjustKind.Curves), 0, 128, 255));
        // Inverting only the first curve gives the same result as Invert, so that curve reaches
        // every channel.
        var down = new ShotAdjustment(ShotAdjustKind.Curves) { Curves = [[(0, 255), (255, 0)], [(0, 0), (255, 255)], [(0, 0), (255, 255)], [(0, 0), (255, 255)]] };
        Assert.Equal((255, 127, 0), Run(down, 0, 128, 255));
        var table = ShotAdjust.Curve([(0, 0), (64, 128), (255, 255)]);
        Assert.Equal(128, table[64]);
    }

    [Fact]
    public void ExposureDoublesLinearLight()
    {
        var stop = new ShotAdjustment(ShotAdjustKind.Exposure) { Exposure = 1 };
        // Doubling the stored 128 would clip to 255; the expected 176 shows the step is not a
        // plain multiply of the stored value, while 0 and 255 stay put.
        Assert.Equal([0, 176, 255], new[] { 0, 128, 255 }.Select(v => Gray(stop, v)));
        Assert.Equal(128, Gray(new ShotAdjustment(ShotAdjustKind.Exposure), 128));
    }

    [Fact]
    public void HueSaturationLightness()
    {
        var hue = new ShotAdjustment(ShotAdjustKind.HueSaturation) { Hue = 180 };
        Assert.Equal((0, 255, 255), Run(hue, 255, 0, 0));
        // Pure red has lightness (255 + 0) / 2 = 127.5, which rounds to the 128 that full
        // desaturation leaves.
        Assert.Equal((128, 128, 128), Run(hue with { Hue = 0, Saturation = -100 }, 255, 0, 0));
        Assert.Equal((255, 255, 255), Run(hue with { Hue = 0, Lightness = 100 }, 10, 20, 30));
        Assert.Equal((0, 0, 0), Run(hue with { Hue = 0, Lightness = -100 }, 255, 255, 255));
    }

    [Fact]
    public void ColorBalancePushesTheShadowsOnly()
    {
        var warm = new ShotAdjustment(ShotAdjustKind.ColorBalance) { Balance = [new(CyanRed: 100), ShotBalance.Zero, ShotBalance.Zero], PreserveLuminosity = false };
        Assert.Equal((178, 0, 0), Run(warm, 0, 0, 0));
        Assert.Equal((255, 255, 255), Run(warm, 255, 255, 255));
        var kept = Run(warm with { PreserveLuminosity = true }, 20, 20, 20);
        Assert.Equal(20, (Math.Max(kept.R, Math.Max(kept.G, kept.B)) + Math.Min(kept.R, Math.Min(kept.G, kept.B))) / 2);
    }

    [Fact]
    public void DesaturateTakesTheLightness() =>
        Assert.Equal((128, 128, 128), Run(new(ShotAdjustKind.Desaturate), 255, 0, 0));

    [Fact]
    public void AmountMaskAndHiddenLimitTheEffect()
    {
        byte[] px = [0, 0, 0, 255, 0, 0, 0, 255];
        ShotAdjust.Apply(px, [new ShotAdjustLayer(new(ShotAdjustKind.Invert)) { Hidden = true }]);
        Assert.All(px.Where((_, i) => i % 4 != 3), v => Assert.Equal(0, v));
        // Mask holds one byte per pixel: the first pixel at 255 gets half the inversion, 0 + 255 ×
        // 0.5 = 127.5 stored as 128, and the second at 0 stays black.
        ShotAdjust.Apply(px, [new ShotAdjustLayer(new ShotAdjustment(ShotAdjustKind.Invert) { Amount = 50 }, Mask: [255, 0])]);
        Assert.Equal([128, 128, 128, 255, 0, 0, 0, 255], px);
    }

    [Fact]
    public void AutoRangeClipsBothEndsOfTheHistogram()
    {
        var bins = new int[256];
        (bins[3], bins[10], bins[200], bins[250]) = (1, 500, 500, 1);
        // Of 1002 counted pixels, 0.01 leaves about 10 to clip at each end, enough to drop the
        // lone pixels at 3 and 250 but not the 500 at 10 and 200; an empty histogram keeps the
        // full 0 to 255.
        Assert.Equal((10, 200), ShotAdjust.AutoRange(bins, 0.01));
        Assert.Equal((0, 255), ShotAdjust.AutoRange(new int[256], 0.01));
    }

    [Fact]
    public void NewCurveHandleNeedsRoomAndStaysInside()
    {
        (int X, int Y)[] points = [(0, 0), (128, 128), (255, 255)];
        Assert.True(ShotAdjust.CanAddHandle(points, 0, 255, 60, 0, 14));
        // 120 sits only 8 from the middle handle at 128, and 255 lands on the end handle; 60 is
        // well clear of both neighbours.
        Assert.False(ShotAdjust.CanAddHandle(points, 0, 255, 120, 0, 14));
        Assert.False(ShotAdjust.CanAddHandle(points, 0, 255, 255, 0, 14));
    }

    [Fact]
    public void HistogramCountsLightnessAndChannelsButNotClearPixels()
    {
        // The second pixel has alpha 0 and is skipped. For the opaque red pixel, index 1 counts
        // red at 255, index 3 holds a single count, and index 0 lands on 76, what a 0.299 red
        // weight gives, not the 128 of (max + min) / 2.
        var bins = ShotAdjust.Histogram([0, 0, 255, 255, 9, 9, 9, 0]);
        Assert.Equal(1, bins[1][255]);
        Assert.Equal(1, bins[0][76]);
        Assert.Equal(1, bins[3].Sum());
    }
}
