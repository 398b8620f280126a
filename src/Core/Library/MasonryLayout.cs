namespace AX.Shot;

/// <summary>벽돌 배치에 놓이는 칸 — 가로/세로 비(모르면 0).</summary>
public interface IMasonryItem
{
    double Ratio { get; }
}

/// <summary>
/// 벽돌 쌓기 — 같은 폭의 열에 칸을 차례로 가장 낮은 열에 얹는다. 칸 높이는 폭/비 + 글자 줄 높이.
/// </summary>
public sealed class MasonryLayout
{
    private readonly (double Left, double Top, double Width, double Height)[] _cells;
    private readonly int[] _column;

    private MasonryLayout((double, double, double, double)[] cells, int[] column, int columns, double extent)
    {
        _cells = cells;
        _column = column;
        Columns = columns;
        ExtentHeight = extent;
    }

    public int Count => _cells.Length;
    public int Columns { get; }
    public double ExtentHeight { get; }
    public (double Left, double Top, double Width, double Height) this[int index] => _cells[index];

    /// <summary>폭 width 에 폭 cell 쯤의 열을 채워 넣고(남는 폭은 열이 나눠 가진다) 칸을 얹는다. 비를 모르는 칸은 16:9.</summary>
    public static MasonryLayout For(IReadOnlyList<double> ratios, double width, double cell, double gap, double caption)
    {
        width = double.IsFinite(width) ? Math.Max(1, width) : 1200;
        var columns = Math.Max(1, (int)((width + gap) / (cell + gap)));
        var w = Math.Max(1, (width - gap * (columns - 1)) / columns);
        var bottoms = new double[columns];
        var cells = new (double, double, double, double)[ratios.Count];
        var column = new int[ratios.Count];
        for (var i = 0; i < ratios.Count; i++)
        {
            var c = Array.IndexOf(bottoms, bottoms.Min());
            var h = w / (ratios[i] > 0 ? ratios[i] : 16.0 / 9.0) + caption;
            cells[i] = (c * (w + gap), bottoms[c], w, h);
            column[i] = c;
            bottoms[c] += h + gap;
        }
        return new MasonryLayout(cells, column, columns, ratios.Count == 0 ? 0 : bottoms.Max() - gap);
    }

    /// <summary>index 에서 좌우(dx)는 이웃 번호로, 위아래(dy)는 같은 열의 위·아래 칸으로 — 끝이면 그대로.</summary>
    public int Step(int index, int dx, int dy)
    {
        if (index < 0 || index >= _cells.Length) return index;
        if (dx != 0) return Math.Clamp(index + Math.Sign(dx), 0, _cells.Length - 1);
        if (dy == 0) return index;
        for (var i = index + Math.Sign(dy); i >= 0 && i < _cells.Length; i += Math.Sign(dy))
            if (_column[i] == _column[index]) return i;
        return index;
    }
}
