// Stands in for QuestPDF's Table: constant and relative columns, cells placed row by row with row and column
// spans, body rows split across pages with the header drawn again on each; the first column is at the right
// when the content runs right to left.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class TableCell : Container
{
    public int RowSpan { get; set; } = 1;
    public int ColumnSpan { get; set; } = 1;
    public int Row { get; set; }
    public int Column { get; set; }
}

internal sealed class Table : Element
{
    private int nextRow;
    private float cachedWidth = -1;
    private float[] bodyHeights = [];
    private int[] spanEnds = [];

    internal List<(bool Constant, float Size)> Columns { get; } = [];
    internal List<TableCell> HeaderCells { get; } = [];
    internal List<TableCell> BodyCells { get; } = [];

    internal override IEnumerable<Element> Children => HeaderCells.Concat(BodyCells);

    internal override void Prepare(bool rtl, TextStyle style)
    {
        base.Prepare(rtl, style);
        Place(HeaderCells);
        Place(BodyCells);
        spanEnds = new int[BodyCells.Count == 0 ? 0 : BodyCells.Max(x => x.Row + x.RowSpan)];
        foreach (var cell in BodyCells)
            spanEnds[cell.Row] = Math.Max(spanEnds[cell.Row], cell.Row + cell.RowSpan);
    }

    internal override void Reset()
    {
        base.Reset();
        nextRow = 0;
    }

    /// <summary>Puts each cell in the next free place, row by row.</summary>
    private void Place(List<TableCell> cells)
    {
        // Each cell goes to the next free place here; QuestPDF also lets a cell be put at a chosen
        // row and column, which this stub gives no way to set.
        var count = Math.Max(1, Columns.Count);
        var taken = new HashSet<(int, int)>();
        int row = 0, column = 0;
        foreach (var cell in cells)
        {
            var span = Math.Min(cell.ColumnSpan, count);
            while (true)
            {
                if (column + span > count)
                {
                    row++;
                    column = 0;
                }
                var (r, c) = (row, column);
                if (Enumerable.Range(c, span).All(x => !taken.Contains((r, x))))
                    break;
                column++;
            }
            (cell.Row, cell.Column, cell.ColumnSpan) = (row, column, span);
            for (var r = row; r < row + cell.RowSpan; r++)
                for (var c = column; c < column + span; c++)
                    taken.Add((r, c));
            column += span;
        }
    }

    private float[] Widths(float available, out float total)
    {
        var constant = Columns.Where(x => x.Constant).Sum(x => x.Size);
        var weights = Columns.Where(x => !x.Constant).Sum(x => x.Size);
        var rest = Math.Max(0, available - constant);
        total = weights > 0 ? Math.Max(available, constant) : constant;
        return Columns.Select(x => x.Constant ? x.Size : weights > 0 ? rest * x.Size / weights : 0).ToArray();
    }

    private static float Span(float[] values, int start, int count) => values.Skip(start).Take(count).Sum();

    /// <summary>Row heights from the cells' natural heights; a spanning cell stretches the last row it spans.</summary>
    private static float[] Heights(List<TableCell> cells, float[] widths, PageContext context)
    {
        var rows = cells.Count == 0 ? 0 : cells.Max(x => x.Row + x.RowSpan);
        var heights = new float[rows];
        foreach (var cell in cells.OrderBy(x => x.RowSpan).ThenBy(x => x.Row))
        {
            var plan = cell.Measure(new Size(Span(widths, cell.Column, cell.ColumnSpan), PageContext.Unbounded), context);
            var missing = plan.Height - Span(heights, cell.Row, cell.RowSpan);
            if (missing > 0)
                heights[cell.Row + cell.RowSpan - 1] += missing;
        }
        return heights;
    }

    private float[] BodyHeights(float[] widths, float width, PageContext context)
    {
        if (Math.Abs(width - cachedWidth) > SpacePlan.Epsilon)
        {
            bodyHeights = Heights(BodyCells, widths, context);
            cachedWidth = width;
        }
        return bodyHeights;
    }

    /// <summary>The end of the group of rows starting at <paramref name="row"/> that row spans tie together.</summary>
    private int GroupEnd(int row)
    {
        var end = row + 1;
        for (var r = row; r < end && r < spanEnds.Length; r++)
            end = Math.Max(end, spanEnds[r]);
        return end;
    }

    /// <summary>How many body rows from <see cref="nextRow"/> fit under the header.</summary>
    private int Fitting(float[] heights, float space, bool force, out float used)
    {
        var row = nextRow;
        used = 0;
        while (row < heights.Length)
        {
            var end = GroupEnd(row);
            var height = Span(heights, row, end - row);
            if (used + height > space + SpacePlan.Epsilon && !(force && row == nextRow))
                break;
            used += height;
            row = end;
        }
        return row;
    }

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        var widths = Widths(space.Width, out var total);
        foreach (var cell in HeaderCells)
            cell.Reset();
        var header = Heights(HeaderCells, widths, context).Sum();
        if (header > space.Height + SpacePlan.Epsilon && !context.Force)
            return SpacePlan.Wrap;
        var heights = BodyHeights(widths, space.Width, context);
        var end = Fitting(heights, space.Height - header, context.Force, out var body);
        if (end == nextRow && nextRow < heights.Length)
            return SpacePlan.Wrap;
        return end == heights.Length ? SpacePlan.Full(total, header + body) : SpacePlan.Partial(total, header + body);
    }

    internal override void Draw(Size space, PageContext context)
    {
        var widths = Widths(space.Width, out _);
        foreach (var cell in HeaderCells)
            cell.Reset();
        var headerHeights = Heights(HeaderCells, widths, context);
        DrawCells(HeaderCells, 0, headerHeights.Length, headerHeights, widths, space.Width, 0, context);

        var heights = BodyHeights(widths, space.Width, context);
        var end = Fitting(heights, space.Height - headerHeights.Sum(), context.Force, out _);
        DrawCells(BodyCells, nextRow, end, heights, widths, space.Width, headerHeights.Sum(), context);
        nextRow = end;
    }

    private void DrawCells(List<TableCell> cells, int from, int to, float[] heights, float[] widths, float width, float top, PageContext context)
    {
        foreach (var cell in cells)
        {
            if (cell.Row < from || cell.Row >= to)
                continue;
            var x = Span(widths, 0, cell.Column);
            var size = new Size(Span(widths, cell.Column, cell.ColumnSpan), Span(heights, cell.Row, cell.RowSpan));
            if (Rtl)
                x = width - x - size.Width;
            var y = top + Span(heights, from, cell.Row - from);
            context.At(x, y, () => cell.Draw(size, context));
        }
    }
}
