/*
 * Renders a variant template as an HTML table with one row per value of the first axis and one
 * column per value of the second, or a single unnamed column when there is no second axis. Without
 * Quantities, each active cell is a button that reports its cell through OnPick. With Quantities,
 * each active cell is a numeric field that writes into that same dictionary and then raises
 * QuantitiesChanged, and totals are shown. Missing or inactive cells render as empty table cells,
 * so the grid keeps its shape.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Shared;

// Malla de celdas de una plantilla de variantes con eje 1 × eje 2. Sin
// Attribute2 aparece una sola columna. Quantities, cuando viene, la hace
// editable y añade fila de totales: así se ajusta una existencia.
public class VariantMatrixTable : ComponentBase
{
    [Parameter, EditorRequired] public VariantMatrixDto Matrix { get; set; } = null!;
    [Parameter] public bool ShowPrice { get; set; } = true;
    [Parameter] public Dictionary<Guid, decimal>? Quantities { get; set; }
    [Parameter] public EventCallback QuantitiesChanged { get; set; }
    [Parameter] public EventCallback<VariantCellDto> OnPick { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// With no second axis, the single empty-string column makes the body loop run once per row,
    /// and CellOf then ignores Value2.
    /// </summary>
    private IReadOnlyList<string> Columns =>
        Matrix.Attribute2 is null ? [""] : Matrix.Values2;

    /// <summary>
    /// Returns the first matching cell or null; a null or inactive result leaves its table cell
    /// empty.
    /// </summary>
    private VariantCellDto? CellOf(string v1, string v2) =>
        Matrix.Cells.FirstOrDefault(c =>
            c.Value1 == v1 && (Matrix.Attribute2 is null || c.Value2 == v2));

    /// <summary>
    /// Blank parts are dropped: a cell with Value1 "Red" and Value2 "M" reads "Red / M", and one
    /// with a blank Value2 reads just "Red".
    /// </summary>
    private static string Label(VariantCellDto c) =>
        string.Join(" / ", new[] { c.Value1, c.Value2 }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// Products absent from Quantities count as zero. This is only called when withTotals holds,
    /// which requires Quantities to be non-null.
    /// </summary>
    private decimal RowTotal(string v1) => Matrix.Cells
        .Where(c => c.Value1 == v1)
        .Sum(c => Quantities!.GetValueOrDefault(c.ProductId));

    /// <summary>
    /// Only reached from the footer when a second axis exists and Quantities is set.
    /// </summary>
    private decimal ColumnTotal(string v2) => Matrix.Cells
        .Where(c => c.Value2 == v2)
        .Sum(c => Quantities!.GetValueOrDefault(c.ProductId));

    /// <summary>
    /// Edits the parent's dictionary in place. Positive values are stored; zero or less removes the
    /// key, so the dictionary never holds zero entries. QuantitiesChanged carries no value, because
    /// the parent reads its own dictionary.
    /// </summary>
    private Task SetAsync(VariantCellDto cell, decimal value)
    {
        if (value > 0) Quantities![cell.ProductId] = value;
        else Quantities!.Remove(cell.ProductId);
        return QuantitiesChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var quantities = Quantities;
        // Row totals need two axes; with one column, a row total would repeat the single cell, so
        // only the footer grand total is shown.
        var withTotals = quantities is not null && Matrix.Attribute2 is not null;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-matrix-wrap");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "nx-matrix " + (quantities is null ? "" : "qty"));

        // Cabecera: eje 1 y una columna por valor del eje 2.
        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenElement(6, "th");
        builder.AddContent(7, Matrix.Attribute1);
        builder.CloseElement();
        foreach (var column in Columns)
        {
            builder.OpenElement(8, "th");
            builder.AddContent(9, column);
            builder.CloseElement();
        }
        // The Total header column is added only when every body row will also get a row total,
        // which keeps the columns aligned.
        if (withTotals)
            builder.AddMarkupContent(10, "<th class=\"total\">Total</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "tbody");
        foreach (var v1 in Matrix.Values1)
        {
            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "th");
            builder.AddContent(14, v1);
            builder.CloseElement();
            foreach (var v2 in Columns)
            {
                var cell = CellOf(v1, v2);
                builder.OpenElement(15, "td");
                // Missing or inactive cells still get an empty td rather than being skipped, so
                // later cells stay under their headers.
                if (cell is not null && cell.IsActive)
                {
                    if (quantities is not null)
                    {
                        builder.OpenComponent<MudNumericField<decimal>>(16);
                        // A product that is missing from the dictionary shows as 0.
                        builder.AddComponentParameter(17, "Value", quantities.GetValueOrDefault(cell.ProductId));
                        // cell is declared inside the loop body, so each callback captures its own
                        // cell rather than the last one.
                        builder.AddComponentParameter(18, "ValueChanged",
                            EventCallback.Factory.Create<decimal>(this, v => SetAsync(cell, v)));
                        builder.AddComponentParameter(19, "Min", 0m);
                        builder.AddComponentParameter(55, "Format", "0.####");
                        builder.AddComponentParameter(20, "HideSpinButtons", true);
                        builder.AddComponentParameter(21, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(22, "Margin", Margin.Dense);
                        // Immediate sends each keystroke through SetAsync, so the totals update
                        // while the user types.
                        builder.AddComponentParameter(23, "Immediate", true);
                        builder.AddComponentParameter(24, "Class", "nx-matrix-qty");
                        builder.AddComponentParameter(25, "aria-label", "Cantidad de " + Label(cell));
                        builder.CloseComponent();

                        builder.OpenElement(26, "span");
                        builder.AddAttribute(27, "class", "nx-matrix-stock");
                        builder.AddAttribute(28, "title", "Existencia");
                        builder.AddContent(29, "hay ");
                        // The current stock is shown beside the field as a reference for the
                        // quantity being entered.
                        builder.AddContent(30, PosState.Qty(cell.Stock));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(31, "button");
                        builder.AddAttribute(32, "type", "button");
                        builder.AddAttribute(33, "class", "nx-matrix-cell");
                        builder.AddAttribute(34, "disabled", Disabled);
                        builder.AddAttribute(35, "title", cell.Code);
                        // Clicking hands the whole cell to OnPick; the table itself keeps no
                        // selection.
                        builder.AddAttribute(36, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(cell)));
                        builder.OpenElement(37, "span");
                        builder.AddAttribute(38, "class", "stock");
                        builder.AddContent(39, PosState.Qty(cell.Stock));
                        builder.CloseElement();
                        if (ShowPrice)
                        {
                            builder.OpenElement(40, "span");
                            builder.AddAttribute(41, "class", "price");
                            builder.AddContent(42, PosState.Money(cell.Price));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            // Each row ends with the sum of its cells' quantities.
            if (withTotals)
            {
                builder.OpenElement(43, "td");
                builder.AddAttribute(44, "class", "total");
                builder.AddContent(45, PosState.Qty(RowTotal(v1)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Pie de totales sólo al editar cantidades.
        if (quantities is not null)
        {
            // The footer appears whenever quantities are edited, even with a single axis.
            builder.OpenElement(46, "tfoot");
            builder.OpenElement(47, "tr");
            builder.AddMarkupContent(48, "<th>Total</th>");
            // Per-column totals need a second axis; with one column, the grand total alone fills
            // the footer.
            if (Matrix.Attribute2 is not null)
            {
                foreach (var column in Columns)
                {
                    builder.OpenElement(49, "td");
                    builder.AddAttribute(50, "class", "total");
                    builder.AddContent(51, PosState.Qty(ColumnTotal(column)));
                    builder.CloseElement();
                }
            }
            builder.OpenElement(52, "td");
            builder.AddAttribute(53, "class", "total grand");
            // The grand total sums every value in the dictionary, not only the products of the
            // cells shown here.
            builder.AddContent(54, PosState.Qty(quantities.Values.Sum()));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
