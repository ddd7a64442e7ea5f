/*
 * Builds a list of products with a copy count for each, then previews, prints or makes shelf-tag
 * PDFs from it. Adding a product refetches prices for the chosen price list, so the page shows
 * what will print. Request packs the items together with the printer's language and the chosen
 * size. Printing gets a ready job from the server and sends its bytes straight to the injected
 * label printer.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Etiquetas de varios productos a la vez (<c>labels</c>, <c>labels/preview</c>) y sus habladores de
/// góndola en PDF (<c>labels/shelf-tags/pdf</c>).
/// </summary>
[RequirePermission("labels.print")]
[Route("/inventario/etiquetas")]
public partial class LabelsPage
{
    [Inject] private ILabelClient Labels { get; set; } = default!;
    [Inject] private ILabelPrinter Printer { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;

    /// <summary>
    /// One product on the sheet and how many labels it gets, starting at one.
    /// </summary>
    private sealed class Item(PosProductDto product)
    {
        public PosProductDto Product { get; } = product;
        public int Copies { get; set; } = 1;
    }

    private readonly List<Item> _items = [];
    /// <summary>
    /// Label width and height, 50 and 25 unless changed; both go into every request.
    /// </summary>
    private int _width = 50;
    private int _height = 25;
    private bool _showPrice = true;
    private bool _busy;
    private IReadOnlyList<PriceListDto> _lists = [];
    private Guid? _priceList;
    /// <summary>
    /// Product id to its price in the chosen list. It is empty when no list is chosen or nothing
    /// has been added.
    /// </summary>
    private Dictionary<Guid, decimal> _prices = [];

    protected override async Task OnInitializedAsync()
    {
        try { _lists = await Stores.GetPriceListsAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    /// <summary>The picker clears itself after a pick and then reports null.</summary>
    private async Task Add(PosProductDto? p)
    {
        // A product already listed is not added twice. A null from the picker adds nothing but
        // still refreshes prices.
        if (p is not null && _items.All(i => i.Product.Id != p.Id)) _items.Add(new Item(p));
        await PricesAsync();
    }

    /// <summary>The chosen list's prices, as the labels and the shelf tags print them; without a list, the normal price.</summary>
    private async Task PricesAsync()
    {
        // Without a list or without items, prices are emptied and no call is made. Otherwise the
        // shelf-tag data for every listed id is fetched, and only each product's price is kept.
        try { _prices = _priceList is null || _items.Count == 0 ? [] : (await Labels.GetShelfTagsAsync([.. _items.Select(i => i.Product.Id)], _priceList)).ToDictionary(t => t.ProductId, t => t.Price); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    /// <summary>
    /// Each item becomes its id plus copy count. The printer's language is read at each call, and
    /// the number 203 is passed as given.
    /// </summary>
    private LabelRequest Request() => new([.. _items.Select(i => new LabelItemInput(i.Product.Id, i.Copies))],
        Printer.Language, _width, _height, 203, _showPrice, _priceList);

    /// <summary>
    /// The helper receives a factory and makes the call itself, so the PDF is fetched inside the
    /// preview flow.
    /// </summary>
    private Task PreviewAsync() => PdfPreviewDialog.ShowPdfAsync(Dialogs, "Etiquetas", () => Labels.PreviewLabelsAsync(Request()));

    /// <summary>
    /// Shelf tags take only the product ids and the chosen list; copy counts and label size do not
    /// apply.
    /// </summary>
    private Task ShelfTagsAsync() => PdfPreviewDialog.ShowPdfAsync(Dialogs, "Habladores",
        () => Labels.GetShelfTagsPdfAsync([.. _items.Select(i => i.Product.Id)], _priceList));

    private async Task PrintAsync()
    {
        _busy = true;
        try
        {
            // The server builds the job, and its bytes go to the printer unchanged. On success the
            // label count leads the message, e.g. "3 etiqueta(s): " followed by the printer's
            // text.
            var job = await Labels.BuildLabelsAsync(Request());
            var r = await Printer.PrintRawAsync(job.Bytes());
            Snackbar.Add(r.Success ? $"{job.Labels} etiqueta(s): {r.Message}" : r.Message, r.Success ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }
}
