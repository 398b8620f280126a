/*
 * Covers the colour and picking helpers used while drawing: HSV and hex conversion in Palette and
 * ShotColor, and the ShotPick queries for hit testing, groups, band selection, stroke smoothing,
 * angle snapping and stroke level. Scenes are 200 × 200, with later elements lying above earlier
 * ones.
 */
namespace Axi.Tests;

public sealed class DrawingTests
{
    /// <summary>
    /// Strokes are 2 wide; filled rectangles get opaque green and the others a transparent fill,
    /// which decides whether their middle can be hit.
    /// </summary>
    static ShotElement Rect(string id, double x, double y, double w, double h, bool filled = false) => new()
    {
        Id = id, Kind = ShotKind.Rectangle, X = x, Y = y, Width = w, Height = h,
        Style = new ShotStyle { StrokeWidth = 2, Fill = filled ? new ShotColor(0xFF00FF00) : ShotColor.Transparent },
    };

    static ShotScene Scene(params ShotElement[] elements) => ShotScene.Empty(200, 200) with { Elements = [.. elements] };

    [Fact]
    public void HsvRoundTripsAColour()
    {
        var (h, s, v) = Palette.ToHsv(0x33, 0x99, 0xCC);
        // Max 0xCC = 204 and min 0x33 = 51 give a spread of 153; blue is largest, so hue = 60 ×
        // ((51 − 153) / 153 + 4) = 200.
        Assert.Equal(200, h, 1);
        Assert.Equal((0x33, 0x99, 0xCC), ((int, int, int))Palette.FromHsv(h, s, v));
    }

    [Fact]
    public void GreyHasNoSaturationAndHueWraps()
    {
        // Equal channels give zero hue and saturation, and 128 / 255 rounds to a value of 0.5; hue
        // 360 wraps to the same colour as 0.
        Assert.Equal((0.0, 0.0, 0.5), Palette.ToHsv(0x80, 0x80, 0x80) is var (h, s, v) ? (h, s, Math.Round(v, 1)) : default);
        Assert.Equal(Palette.FromHsv(0, 1, 1), Palette.FromHsv(360, 1, 1));
    }

    [Fact]
    public void HexParsesAndPrints()
    {
        Assert.True(ShotColor.TryParse("#3399cc", out var c));
        // Lowercase hex parses and prints back in uppercase, and a two-digit string is rejected.
        Assert.Equal("#3399CC", c.ToString());
        Assert.False(ShotColor.TryParse("#12", out _));
    }

    [Fact]
    public void TopmostElementUnderThePointIsPicked()
    {
        var scene = Scene(Rect("a", 0, 0, 100, 100, true), Rect("b", 50, 50, 100, 100, true));
        // Both rectangles cover (60, 60); b comes later in Elements and wins, while (10, 10) lies
        // only inside a.
        Assert.Equal("b", ShotPick.At(scene, new Vec2(60, 60), 2, new HashSet<string>())!.Id);
        Assert.Equal("a", ShotPick.At(scene, new Vec2(10, 10), 2, new HashSet<string>())!.Id);
    }

    [Fact]
    public void HiddenElementsAreSkippedAndEmptyShapesHitOnlyNearTheLine()
    {
        var scene = Scene(Rect("a", 0, 0, 100, 100), Rect("b", 0, 0, 100, 100, true) with { Hidden = true });
        Assert.Null(ShotPick.At(scene, new Vec2(50, 50), 2, new HashSet<string>()));
        Assert.Equal("a", ShotPick.At(scene, new Vec2(1, 50), 2, new HashSet<string>())!.Id);
        // Once a's id is in the set passed last, its empty middle counts as a hit as well.
        Assert.Equal("a", ShotPick.At(scene, new Vec2(50, 50), 2, new HashSet<string> { "a" })!.Id);
    }

    [Fact]
    public void AFrameOnTopLetsTheShapeInsideBePicked()
    {
        var frame = Rect("f", 0, 0, 150, 150) with { Kind = ShotKind.Frame };
        // The unfilled frame is last, hence on top, yet a point inside it over the filled
        // rectangle picks the rectangle.
        Assert.Equal("a", ShotPick.At(Scene(Rect("a", 20, 20, 40, 40, true), frame), new Vec2(30, 30), 2, new HashSet<string>())!.Id);
    }

    [Fact]
    public void AContainedElementPicksItsContainer()
    {
        var text = new ShotElement { Id = "t", Kind = ShotKind.Text, X = 10, Y = 10, Width = 40, Height = 20, ContainerId = "a" };
        Assert.Equal("a", ShotPick.At(Scene(Rect("a", 0, 0, 100, 100), text), new Vec2(20, 20), 2, new HashSet<string>())!.Id);
    }

    [Fact]
    public void GroupMembersAndTheirBoundsGoTogether()
    {
        var scene = Scene(Rect("a", 0, 0, 10, 10) with { GroupIds = ["g1"] }, Rect("b", 50, 40, 10, 10) with { GroupIds = ["g1"] }, Rect("c", 90, 90, 5, 5));
        var group = ShotPick.GroupOf(scene, scene.Elements[0]);
        Assert.Equal(["a", "b"], group.Order());
        // a spans 0..10 and b 50..60 across and 40..50 down, so their joint bounds start at the
        // origin and reach 60 by 50; c, outside the group, is left out.
        Assert.Equal(new Box(0, 0, 60, 50), ShotPick.BoundsOf(scene.Elements.Where(e => group.Contains(e.Id))));
        Assert.Null(ShotPick.BoundsOf([]));
    }

    [Fact]
    public void BandSelectsOnlyWhatLiesWhollyInside()
    {
        var scene = Scene(Rect("a", 10, 10, 10, 10), Rect("b", 15, 15, 100, 10), Rect("c", 12, 12, 2, 2) with { Locked = true });
        // b starts inside the band but reaches x = 115, and c is locked, so only a is selected.
        Assert.Equal(["a"], ShotPick.Inside(scene, new Box(0, 0, 50, 50)).Select(e => e.Id));
    }

    [Fact]
    public void SmoothingKeepsTheEndsAndPullsTheMiddle()
    {
        List<Vec2> points = [new(0, 0), new(10, 10), new(20, 0)];
        var smooth = ShotPick.Smooth(points, 100);
        Assert.Equal(points[0], smooth[0]);
        Assert.Equal(points[^1], smooth[^1]);
        Assert.True(smooth[1].Y < 10);
        Assert.Equal(points, ShotPick.Smooth(points, 0));
    }

    [Fact]
    public void LinesSnapToFortyFiveDegreesAndElbowsTurnSquare()
    {
        var end = ShotPick.Snap45(new Vec2(0, 0), new Vec2(10, 1));
        Assert.Equal(0, end.Y, 6);
        var elbow = ShotPick.Elbow(new Vec2(0, 0), new Vec2(10, 20));
        // Each consecutive pair of elbow points shares an X or a Y, so every segment is horizontal
        // or vertical.
        Assert.All(elbow.Zip(elbow.Skip(1)), s => Assert.True(s.First.X == s.Second.X || s.First.Y == s.Second.Y));
    }

    [Fact]
    public void StrokeLevelNearestSkipsExtraBoldOutsidePencil()
    {
        Assert.Equal(ShotStrokeLevel.ExtraBold, ShotPick.NearestLevel(20, true));
        // The same width 20 maps to ExtraBold when the flag is true and to Bold when it is false.
        Assert.Equal(ShotStrokeLevel.Bold, ShotPick.NearestLevel(20, false));
    }
}
