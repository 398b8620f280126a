using System.Collections.Generic;
using System.Windows;

namespace EVRARO;

/// <summary>흐름 나무 배치의 입력 한 칸 — 흐름 칸인지, 들여쓰기·폭·높이.</summary>
/// <param name="Flow">흐름 칸 — false 이면 한 줄을 통째로 차지한다.</param>
/// <param name="Fill">한 줄에 칸이 하나뿐일 때 들여쓰기 뒤 남은 폭을 채운다.</param>
/// <param name="Gap">같은 줄 칸 사이 간격.</param>
public readonly record struct TreeFlowCell(bool Flow, double Indent, double Width, double Height, bool Fill = false, double Gap = TreeFlowLayout.Gap);

/// <summary>
/// 흐름 칸은 같은 들여쓰기끼리 여러 열로 나란히, 나머지 칸은 한 줄씩 쌓는 배치.
/// </summary>
public sealed class TreeFlowLayout
{
    /// <summary>칸 사이 기본 간격.</summary>
    public const double Gap = 6;

    private readonly Rect[] _cells;
    private readonly int[] _column;
    private readonly bool[] _flow;

    private TreeFlowLayout(Rect[] cells, int[] column, bool[] flow, double extent)
    {
        _cells = cells;
        _column = column;
        _flow = flow;
        ExtentHeight = extent;
    }

    /// <summary>전체 높이.</summary>
    public double ExtentHeight { get; }

    /// <summary>칸 수.</summary>
    public int Count => _cells.Length;

    /// <summary>칸의 자리.</summary>
    public Rect this[int index] => _cells[index];

    /// <summary>칸이 놓인 열 — 흐름이 아닌 칸은 0.</summary>
    public int ColumnOf(int index) => _column[index];

    /// <summary>줄의 첫 칸이 아닌 흐름 칸.</summary>
    public bool IsFollower(int index) => _column[index] > 0;

    /// <summary>폭 width 에서 들여쓰기 indent 뒤로 폭 cell 칸이 몇 열 들어가는가 — 적어도 하나.</summary>
    public static int ColumnsFor(double width, double indent, double cell, double gap = Gap)
    {
        if (!double.IsFinite(width)) return 1;
        return Math.Max(1, (int)Math.Floor((width - indent - cell + 0.5) / (cell + gap)) + 1);
    }

    /// <summary>칸들을 배치한다 — 폭이 유한하지 않으면 1200 으로 본다.</summary>
    public static TreeFlowLayout For(IReadOnlyList<TreeFlowCell> items, double width)
    {
        width = double.IsFinite(width) ? Math.Max(1, width) : 1200;
        var cells = new Rect[items.Count];
        var column = new int[items.Count];
        var flow = new bool[items.Count];
        double y = 0, rowTop = 0, rowHeight = 0, rowInset = 0;
        int current = -1;
        int columns = 1;
        double cell = 0, rowGap = Gap;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (!item.Flow)
            {
                if (current >= 0) { y = rowTop + rowHeight; current = -1; }
                cells[i] = new Rect(0, y, width, item.Height);
                y += item.Height;
                continue;
            }
            bool carry = current >= 0 && Math.Abs(item.Indent - rowInset) < 0.5 && current + 1 < columns;
            if (carry)
            {
                current++;
            }
            else
            {
                if (current >= 0) y = rowTop + rowHeight;
                rowTop = y; rowHeight = 0; rowInset = item.Indent; rowGap = item.Gap;
                columns = ColumnsFor(width, item.Indent, item.Width, rowGap);
                cell = item.Fill && columns == 1 ? Math.Max(1, width - item.Indent) : item.Width;
                current = 0;
            }
            rowHeight = Math.Max(rowHeight, item.Height);
            column[i] = current;
            flow[i] = true;
            cells[i] = current == 0
                ? new Rect(0, rowTop, item.Indent + cell, item.Height)
                : new Rect(item.Indent + current * (cell + rowGap), rowTop, cell, item.Height);
        }
        if (current >= 0) y = rowTop + rowHeight;
        return new TreeFlowLayout(cells, column, flow, y);
    }

    /// <summary>보이는 범위(offset .. offset+viewport, 위아래 spare 여유)에 걸친 칸의 첫·끝 번호 — 없으면 (0, -1).</summary>
    /// <param name="spare">위아래의 여유 높이.</param>
    public (int first, int last) Visible(double offset, double viewport, double spare)
    {
        if (_cells.Length == 0) return (0, -1);
        double top = offset - spare, bottom = offset + Math.Max(0, viewport) + spare;
        int lo = 0, hi = _cells.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_cells[mid].Bottom < top) lo = mid + 1; else hi = mid;
        }
        int first = lo;
        hi = _cells.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_cells[mid].Top <= bottom) lo = mid + 1; else hi = mid;
        }
        int last = lo - 1;
        return last >= first ? (first, last) : (0, -1);
    }

    /// <summary>index 에서 dx(좌우) 또는 dy(위아래)로 한 칸 옮긴 번호 — 좌우로 줄을 넘으면 -1, 위아래 끝에 닿으면 그대로.</summary>
    public int Step(int index, int dx, int dy)
    {
        if (index < 0 || index >= _cells.Length) return -1;
        double top = _cells[index].Top;
        if (dx != 0)
        {
            int n = index + Math.Sign(dx);
            return n >= 0 && n < _cells.Length && Math.Abs(_cells[n].Top - top) < 0.5 ? n : -1;
        }
        if (dy == 0) return index;
        if (!_flow[index]) return Math.Clamp(index + Math.Sign(dy), 0, _cells.Length - 1);
        int first, last;
        if (dy > 0)
        {
            last = index; while (last < _cells.Length && Math.Abs(_cells[last].Top - top) < 0.5) last++;
            if (last >= _cells.Length) return index;
            first = last; while (first + 1 < _cells.Length && Math.Abs(_cells[first + 1].Top - _cells[last].Top) < 0.5) first++;
        }
        else
        {
            first = index; while (first >= 0 && Math.Abs(_cells[first].Top - top) < 0.5) first--;
            if (first < 0) return index;
            last = first; while (last - 1 >= 0 && Math.Abs(_cells[last - 1].Top - _cells[first].Top) < 0.5) last--;
        }
        return Math.Min(first, last + _column[index]);
    }
}
