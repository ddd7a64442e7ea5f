/*
 * Each method turns one document DTO into its sheet and passes it to PdfPreviewDialog.ShowAsync
 * with the designs client, a fixed design key and that document's Id. The methods share no state
 * and may be called in any order.
 */
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

// Vista previa de cada comprobante interno: se arma su hoja (DocumentSheets)
// y se muestra en el cuadro de PDF con la clave de su diseño.
public static class DocumentPreview
{
    /// <summary>
    /// Every key here is a literal tied to one document kind, so renaming a key here changes which
    /// design that preview asks for.
    /// </summary>
    public static Task QuoteAsync(IDialogService dialogs, IDesignedDocumentsClient designs, QuoteDto q)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.Quote(q), designs, "cotizacion-hoja", q.Id);

    public static Task PurchaseAsync(IDialogService dialogs, IDesignedDocumentsClient designs, PurchaseDto p)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.Purchase(p), designs, "compra-hoja", p.Id);

    public static Task PurchaseOrderAsync(IDialogService dialogs, IDesignedDocumentsClient designs, PurchaseOrderDto o)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.PurchaseOrder(o), designs, "orden-compra-hoja", o.Id);

    /// <summary>
    /// The key is chosen from Kind: CreditNote uses the supplier credit note key, any other kind
    /// the supplier return key, while both build the same PurchaseReturn sheet.
    /// </summary>
    public static Task PurchaseReturnAsync(IDialogService dialogs, IDesignedDocumentsClient designs, PurchaseReturnDto r)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.PurchaseReturn(r), designs,
            r.Kind == ReturnKind.CreditNote ? "nota-credito-proveedor-hoja" : "devolucion-proveedor-hoja", r.Id);

    public static Task SupplierPaymentAsync(IDialogService dialogs, IDesignedDocumentsClient designs, SupplierPaymentDto p)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.SupplierPayment(p), designs, "pago-proveedor-hoja", p.Id);

    public static Task ManualDebtAsync(IDialogService dialogs, IDesignedDocumentsClient designs, ManualDebtDto d)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.ManualDebt(d), designs, "deuda-manual-hoja", d.Id);

    public static Task VoucherAsync(IDialogService dialogs, IDesignedDocumentsClient designs, VoucherDto v)
        => PdfPreviewDialog.ShowAsync(dialogs, DocumentSheets.Voucher(v), designs, "comprobante-inventario-hoja", v.Id);

    /// <summary>
    /// Unlike the others, this sheet comes from TransferSheet.Document in the inventory pages
    /// rather than DocumentSheets.
    /// </summary>
    public static Task TransferAsync(IDialogService dialogs, IDesignedDocumentsClient designs, TransferDto t)
        => PdfPreviewDialog.ShowAsync(dialogs, Lanverex.UI.Pages.Inventory.TransferSheet.Document(t), designs, "traslado-hoja", t.Id);
}
