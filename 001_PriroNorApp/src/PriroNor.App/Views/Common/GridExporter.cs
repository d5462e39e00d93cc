using System.Drawing;
using ClosedXML.Excel;

namespace PriroNor.App.Views.Common;

/// <summary>
/// Writes a grid to an Excel workbook — the same columns, headers, and rows the screen
/// shows, so the file matches what the principal sees on the screen.
/// </summary>
public static class GridExporter
{
    public static void ToExcel(DataGridView grid, string path, string sheetName)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(Sanitize(sheetName));
        sheet.RightToLeft = true;                       // Arabic reads right to left

        // Visible columns only, in their displayed order.
        var columns = grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        for (var c = 0; c < columns.Count; c++)
        {
            var cell = sheet.Cell(1, c + 1);
            cell.Value = columns[c].HeaderText;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(227, 242, 239);   // soft sage
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        for (var r = 0; r < grid.Rows.Count; r++)
        {
            // The blank placeholder row for adding entries is not data.
            if (grid.Rows[r].IsNewRow)
            {
                continue;
            }

            for (var c = 0; c < columns.Count; c++)
            {
                // Cells are indexed by the column's own Index, not by its display position c, so
                // reordered columns still read the right values.
                var value = grid.Rows[r].Cells[columns[c].Index].Value;
                // Row 1 holds the headers and Excel counts from 1, so grid row 0 lands on sheet
                // row 2.
                var cell = sheet.Cell(r + 2, c + 1);

                // Keep numbers as numbers so they sort and sum in Excel.
                switch (value)
                {
                    case null:
                        break;
                    case int i: cell.Value = i; break;
                    case long l: cell.Value = l; break;
                    case decimal d: cell.Value = d; break;
                    case double f: cell.Value = f; break;
                    case DateTime dt: cell.Value = dt; break;
                    case bool b: cell.Value = b; break;
                    // Any other type is written as text, so Excel will not sum or sort it as a
                    // number.
                    default: cell.Value = value.ToString(); break;
                }
            }
        }

        sheet.SheetView.FreezeRows(1);
        // Widths are measured from rows 1 to 200 only, which keeps large grids fast to export.
        sheet.Columns().AdjustToContents(1, 200);

        if (grid.Rows.Count > 0)
        {
            // The filter covers the header row plus one sheet row per grid row.
            sheet.Range(1, 1, grid.Rows.Count + 1, columns.Count).SetAutoFilter();
        }

        workbook.SaveAs(path);
    }

    /// <summary>Excel caps sheet names at 31 characters and forbids a few symbols.</summary>
    private static string Sanitize(string name)
    {
        var cleaned = new string(name.Where(c => c is not ('*' or '/' or ':' or '?' or '[' or ']' or '\\')).ToArray());
        // Any name longer than 31 characters is cut to its first 31.
        return cleaned.Length > 31 ? cleaned[..31] : cleaned;
    }
}
