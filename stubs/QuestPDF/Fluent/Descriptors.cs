// Stands in for QuestPDF's Column, Row, Table, Layers, Image and Line descriptors (QuestPDF.Fluent).
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal Column Column { get; } = new();

    /// <summary>
    /// This Spacing takes points only; in QuestPDF it and ConstantItem also accept a unit.
    /// </summary>
    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal Row Row { get; } = new();

    public void Spacing(float value) => Row.Spacing = value;

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);

    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    private IContainer Add(RowItemKind kind, float size)
    {
        var item = new RowItem(kind, size, new Container());
        Row.Items.Add(item);
        return item.Slot;
    }
}

/// <summary>
/// This stub offers no Footer, unlike QuestPDF's table, which can repeat a footer on each page as
/// it does the header.
/// </summary>
public sealed class TableDescriptor
{
    internal Table Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public ITableCellContainer Cell() => new TableCellDescriptor(Table.BodyCells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;

    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((true, width));

    public void RelativeColumn(float size = 1) => table.Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<TableCell> cells;

    internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        cells.Add(cell);
        return cell;
    }
}

/// <summary>
/// Only spans are set here; QuestPDF also offers Row and Column to put a cell at a given place.
/// </summary>
public static class TableCellExtensions
{
    public static ITableCellContainer RowSpan(this ITableCellContainer cell, uint value)
    {
        ((TableCell)cell).RowSpan = (int)Math.Max(1, value);
        return cell;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint value)
    {
        ((TableCell)cell).ColumnSpan = (int)Math.Max(1, value);
        return cell;
    }
}

public sealed class LayersDescriptor
{
    internal Layers Layers { get; } = new();

    public IContainer PrimaryLayer() => Add(true);

    public IContainer Layer() => Add(false);

    private IContainer Add(bool primary)
    {
        var layer = new Container();
        Layers.Items.Add((layer, primary));
        return layer;
    }
}

/// <summary>
/// This stub has two scaling modes; QuestPDF's image also offers FitHeight and FitUnproportionally.
/// </summary>
public sealed class ImageDescriptor
{
    private readonly Image image;

    internal ImageDescriptor(Image image) => this.image = image;

    public ImageDescriptor FitArea()
    {
        image.FitArea = true;
        return this;
    }

    public ImageDescriptor FitWidth()
    {
        image.FitArea = false;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly Line line;

    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(Color color)
    {
        line.Color = color;
        return this;
    }
}
