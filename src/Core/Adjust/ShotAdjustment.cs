/*
 * Defines the immutable settings for one adjustment layer and the layer record that wraps it with
 * a visibility flag and an optional per-pixel mask. Channel settings live in fixed-length arrays
 * whose defaults leave pixels unchanged. Properties marked JsonIgnore are aliases or derived
 * values that stay out of the serialized form. Safe repairs values read from a file before
 * ShotAdjust.Apply uses them. Put copies an array before changing one slot, so records that share
 * an array with a `with` copy are not disturbed.
 */
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>조정 레이어의 종류. Input 은 Levels 의 다른 이름(입력 끝값을 고치는 카드).</summary>
public enum ShotAdjustKind { BrightnessContrast, Levels, Curves, Exposure, HueSaturation, ColorBalance, Desaturate, Invert, Input = Levels }

/// <summary>색상 균형 한 톤의 세 축(-100~100).</summary>
public sealed record ShotBalance(int CyanRed = 0, int MagentaGreen = 0, int YellowBlue = 0)
{
    /// <summary>
    /// One shared instance serves as every default entry, which is harmless because the record is
    /// immutable.
    /// </summary>
    public static readonly ShotBalance Zero = new();
}

/// <summary>레벨 한 채널: 입력 검정·흰색, 회색(감마), 출력 검정·흰색.</summary>
public sealed record ShotLevels(int InBlack = 0, int InWhite = 255, double Gamma = 1, int OutBlack = 0, int OutWhite = 255)
{
    [JsonIgnore] public bool IsIdentity => InBlack == 0 && InWhite == 255 && Gamma == 1 && OutBlack == 0 && OutWhite == 255;
}

/// <summary>조정 하나의 값. 채널 배열은 0 = RGB, 1~3 = R·G·B, 색상 균형은 0~2 = 그림자·중간·밝은 영역.</summary>
public sealed record ShotAdjustment(ShotAdjustKind Kind)
{
    /// <summary>
    /// Amount is a percentage; Safe clamps it to 0–100 before blending.
    /// </summary>
    public int Amount { get; init; } = 100;
    public double Brightness { get; init; }
    public double Contrast { get; init; }
    public bool Legacy { get; init; }
    public double Exposure { get; init; }
    public double ExposureOffset { get; init; }
    /// <summary>
    /// A gamma of 1 means Exposure applies no extra curve.
    /// </summary>
    public double GammaCorrection { get; init; } = 1;
    public double Hue { get; init; }
    public double Saturation { get; init; }
    public double Lightness { get; init; }
    public ShotBalance[] Balance { get; init; } = [ShotBalance.Zero, ShotBalance.Zero, ShotBalance.Zero];
    public bool PreserveLuminosity { get; init; } = true;
    public ShotLevels[] Levels { get; init; } = [new(), new(), new(), new()];
    /// <summary>
    /// Each channel defaults to the straight line from (0, 0) to (255, 255), which is an identity
    /// table.
    /// </summary>
    public (int X, int Y)[][] Curves { get; init; } = [[(0, 0), (255, 255)], [(0, 0), (255, 255)], [(0, 0), (255, 255)], [(0, 0), (255, 255)]];

    [JsonIgnore] public double Offset => ExposureOffset;
    [JsonIgnore] public double Gamma => GammaCorrection;

    /// <summary>
    /// These init accessors rewrite channel 0 of whatever Levels holds at that moment. A later
    /// Levels assignment in the same initializer replaces the change.
    /// </summary>
    [JsonIgnore] public int InBlack { get => Levels[0].InBlack; init => Levels = Put(Levels, 0, Levels[0] with { InBlack = value }); }
    [JsonIgnore] public int InWhite { get => Levels[0].InWhite; init => Levels = Put(Levels, 0, Levels[0] with { InWhite = value }); }
    [JsonIgnore] public int OutBlack { get => Levels[0].OutBlack; init => Levels = Put(Levels, 0, Levels[0] with { OutBlack = value }); }
    [JsonIgnore] public int OutWhite { get => Levels[0].OutWhite; init => Levels = Put(Levels, 0, Levels[0] with { OutWhite = value }); }

    /// <summary>채널의 회색(감마) 입력.</summary>
    public double InGamma(int channel) => Levels[channel].Gamma;

    /// <summary>
    /// Returns a new record with only that channel's gamma changed.
    /// </summary>
    public ShotAdjustment WithInGray(int channel, double gamma) =>
        this with { Levels = Put(Levels, channel, Levels[channel] with { Gamma = gamma }) };

    /// <summary>
    /// Output values are rounded with banker's rounding, so 12.5 becomes 12.
    /// </summary>
    public ShotAdjustment WithOutHandles(int channel, double black, double white) =>
        this with { Levels = Put(Levels, channel, Levels[channel] with { OutBlack = (int)Math.Round(black), OutWhite = (int)Math.Round(white) }) };

    /// <summary>파일에서 읽은 값의 빠진 배열·범위 밖 값을 바로잡는다.</summary>
    public ShotAdjustment Safe() => this with
    {
        Amount = Math.Clamp(Amount, 0, 100),
        Balance = Balance is { Length: 3 } ? Balance : [ShotBalance.Zero, ShotBalance.Zero, ShotBalance.Zero],
        Levels = Levels is { Length: 4 } ? Levels : [new(), new(), new(), new()],
        Curves = Curves is { Length: 4 } && Curves.All(c => c is { Length: >= 2 }) ? Curves : new ShotAdjustment(Kind).Curves,
    };

    /// <summary>
    /// The copy keeps the source array, which can be shared with other records, unchanged.
    /// </summary>
    private static T[] Put<T>(T[] items, int index, T value)
    {
        var copy = items.ToArray();
        copy[index] = value;
        return copy;
    }
}

/// <summary>그림(또는 바탕)에 얹힌 조정 레이어 한 칸. Mask 가 있으면 그 영역(화소마다 0~255)에만 적용한다.</summary>
public sealed record ShotAdjustLayer(ShotAdjustment Value, bool Hidden = false, byte[]? Mask = null)
{
    /// <summary>
    /// Passes through the unclamped Amount; Apply uses the clamped one from Safe.
    /// </summary>
    [JsonIgnore] public int Amount => Value.Amount;
}
