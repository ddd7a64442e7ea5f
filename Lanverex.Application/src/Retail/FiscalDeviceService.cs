using System.Linq;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Impresión por la impresora fiscal, la impresora digital o las formas libres de la caja. La venta queda
/// registrada tal cual; la evidencia (número/serie/Z) la confirma cada impresora, y mientras no llegue la
/// venta sigue pendiente.
/// </summary>
public sealed class FiscalDeviceService(IDataStore data, IUnitOfWork uow, IClock clock)
{
    /// <summary>
    /// Anota que esta venta hay que imprimirla por la impresora fiscal, la digital o las formas libres de su
    /// caja. Devolución → nota de crédito.
    /// </summary>
    public async Task QueueAsync(Sale sale, CancellationToken ct)
    {
        var register = await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(r => r.Id == sale.RegisterId), ct);
        // Without a register the sale gets no print row at all and returns silently.
        if (register is null) return; // sin caja: no hay impresora que la atienda
        // Every kind other than Refund prints as an invoice.
        var kind = sale.Kind == SaleKind.Return ? FiscalDeviceDocumentKind.CreditNote : FiscalDeviceDocumentKind.Invoice;
        var originalId = sale.OriginalSaleId;
        // The channels are checked in order: fiscal printer, then digital printer, then free
        // forms. A register with more than one flag only ever uses the first match. A register
        // with none of them queues nothing.
        if (register.UsesFiscalPrinter)
        {
            // La nota de crédito solo se encola si la factura original salió impresa.
            if (kind == FiscalDeviceDocumentKind.CreditNote && originalId is null
                || kind == FiscalDeviceDocumentKind.CreditNote && !await data.AnyAsync(
                    data.Query<FiscalDeviceDocument>().Where(d => d.SaleId == originalId && d.PrintedUtc != null), ct))
                return;
            // A refund with no OriginalSaleId, or whose original never printed, is not queued on
            // the fiscal printer.
            data.Add(new FiscalDeviceDocument(sale.Id, register.Id, kind, clock.UtcNow));
            return;
        }
        if (register.UsesDigitalPrinter)
        {
            // La nota de crédito cita la impresión original, como con la fiscal; si el original falló, no
            // se encola.
            if (kind == FiscalDeviceDocumentKind.CreditNote && originalId is null
                || kind == FiscalDeviceDocumentKind.CreditNote && !await data.AnyAsync(
                    data.Query<DigitalPrinterDocument>().Where(d => d.SaleId == originalId
                                                                    && d.Status != DigitalDocumentStatus.Rejected), ct))
                return;
            // El renglón guarda con qué se imprime y contra qué ambiente.
            var config = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterSettings>(), ct)
                         ?? new DigitalPrinterSettings();
            // With no settings row, the default DigitalPrinterSettings supplies the provider and
            // environment recorded on the row.
            data.Add(new DigitalPrinterDocument(sale.Id, register.Id, kind, config.Provider,
                config.Environment, clock.UtcNow));
            return;
        }
        if (register.FiscalChannel == FiscalChannel.FreeForm)
        {
            // Formas libres: se le ASIGNA a la venta el número que le toca del lote de la caja, y la orden
            // queda registrada.
            var range = await FreeFormRangeAsync(register, ct)
                        ?? throw AppException.Conflict("free_form.no_range",
                            $"La caja {register.Name} imprime en formas libres y no le quedan números de "
                            + "control. Registre el lote nuevo en Configuración › Formas libres.");
            // El número se toma con candado sobre el lote.
            await data.LockAsync(range, ct);
            // Re-checked after the lock because FreeFormRangeAsync read the lot without one, so
            // another sale may have taken the last number between that read and the lock. Throwing
            // here keeps the numbers within the lot's range.
            if (range.IsExhausted)
                throw AppException.Conflict("free_form.no_range",
                    $"Se acabaron los números de control del lote de {range.PrinterName}. Registre el lote "
                    + "nuevo en Configuración › Formas libres.");
            // Take() advances the lot's next number. Nothing is saved in this method, so the added
            // row and the advanced number persist only when the caller's unit of work saves.
            data.Add(new FreeFormDocument(sale.Id, register.Id, range.Id, kind, range.Take(), clock.UtcNow));
        }
    }

    /// <summary>
    /// Lote de formas libres al que le toca aportar — el de la propia caja si tiene, el compartido si no;
    /// el de numeración más baja primero. Los lotes gastados no cuentan.
    /// </summary>
    public async Task<ControlNumberRange?> FreeFormRangeAsync(CashRegister register, CancellationToken ct)
        => (await data.ListAsync(data.Query<ControlNumberRange>()
                .Where(r => r.IsActive && r.DeletedUtc == null && r.NextNumber <= r.ToNumber
                            && (r.RegisterId == register.Id || r.RegisterId == null)), ct))
            .OrderBy(r => r.RegisterId == register.Id ? 0 : 1)
            .ThenBy(r => r.FromNumber)
            .FirstOrDefault();

    /// <summary>Lo que la impresora fiscal de esta caja tiene pendiente de imprimir, el más viejo primero.</summary>
    public async Task<IReadOnlyList<FiscalDevicePendingDto>> PendingAsync(Guid registerId, CancellationToken ct)
    {
        var pending = await data.ListAsync(data.Query<FiscalDeviceDocument>()
            .Where(d => d.RegisterId == registerId && d.PrintedUtc == null)
            .OrderBy(d => d.CreatedUtc), ct);
        // An empty queue returns before the sale lookup runs.
        if (pending.Count == 0) return Array.Empty<FiscalDevicePendingDto>();
        var ids = pending.Select(p => p.SaleId).ToList();
        var sales = (await data.ListAsync(data.Query<Sale>().Where(s => ids.Contains(s.Id)), ct))
            .ToDictionary(s => s.Id);
        // Pending rows whose sale no longer exists are dropped from the list rather than failing
        // it.
        return pending.Where(p => sales.ContainsKey(p.SaleId))
            .Select(p => new FiscalDevicePendingDto(p.SaleId, sales[p.SaleId].Number,
                p.Kind == FiscalDeviceDocumentKind.CreditNote ? FiscalDocumentKind.CreditNote : FiscalDocumentKind.Invoice,
                p.CreatedUtc, sales[p.SaleId].Total, p.Attempts, p.LastError))
            .ToList();
    }

    /// <summary>
    /// El documento pendiente de una venta, para el puente. La nota de crédito cita la impresión de la
    /// factura original; si ésta no salió por la impresora fiscal o no guardó su número, no puede emitirse.
    /// </summary>
    public async Task<FiscalDocumentDto> DocumentAsync(Guid saleId, CancellationToken ct)
    {
        // An already-printed sale throws here, so the bridge cannot fetch a document to print it
        // twice.
        var document = await PendingDocAsync(saleId, ct);
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == saleId), ct)
                   ?? throw AppException.NotFound("sale.not_found", "La venta no existe.");
        FiscalReferenceDto? reference = null;
        if (document.Kind == FiscalDeviceDocumentKind.CreditNote)
        {
            // A null OriginalSaleId matches no row and ends in the same conflict as an unprinted
            // original.
            var original = await data.FirstOrDefaultAsync(
                               data.Query<FiscalDeviceDocument>()
                                   .Where(d => d.SaleId == sale.OriginalSaleId && d.PrintedUtc != null), ct)
                           ?? throw AppException.Conflict("fiscal_device.no_original",
                               "La factura original no salió por la impresora fiscal; esta devolución no puede "
                               + "salir como nota de crédito.");
            if (original.Number is null || original.MachineSerial is null)
                throw AppException.Conflict("fiscal_device.original_without_number",
                    "No se guardó el número fiscal de la factura original. Anótelo en la factura y llame a "
                    + "soporte.");
            // The query above only matches rows with PrintedUtc set, so the value is present.
            reference = new FiscalReferenceDto(original.Number, original.MachineSerial, original.PrintedUtc!.Value);
        }
        return await BuildAsync(sale, document.Kind, reference, ct);
    }

    /// <summary>El documento para el puente, con los datos de la venta.</summary>
    public async Task<FiscalDocumentDto> BuildAsync(
        Sale sale, FiscalDeviceDocumentKind kind, FiscalReferenceDto? reference, CancellationToken ct)
    {
        var customer = await data.FirstOrDefaultAsync(
            data.Query<Customer>().Where(c => c.Id == sale.CustomerId), ct);
        // Las líneas con el impuesto guardado en la venta.
        var lines = sale.Lines.Where(l => l.Quantity != 0).Select(l =>
        {
            // Refund lines may carry negative values, so everything is printed as absolute values.
            // Zero quantities were filtered out above, which avoids dividing by zero. Example:
            // Base -30.00 over Quantity -3 prints 3 × 10.00.
            var quantity = Math.Abs(l.Quantity);
            return new FiscalLineDto(l.ProductName, quantity,
                Math.Round(Math.Abs(l.Base) / quantity, 2, MidpointRounding.AwayFromZero),
                Slot(l.TaxCode, l.TaxPercent), Code: l.ProductCode, TaxPercent: l.TaxPercent,
                LineBase: Math.Abs(l.Base), LineTax: Math.Abs(l.Tax));
        }).ToList();
        // El cobro tal como se movió la caja — en divisa cuando lo fue, con su monto en divisa.
        var payments = new List<FiscalPaymentDto>();
        // Payments are capped at the sale total so any excess is not printed as paid. Example:
        // total 100 with payments 60 then 50 prints 60 and 40, and the loop stops there.
        var remaining = Math.Abs(sale.Total);
        foreach (var payment in sale.Payments.OrderBy(p => p.LineNo))
        {
            if (remaining <= 0) break;
            var amount = Math.Min(Math.Abs(payment.Amount), remaining);
            // Zero-amount payments are skipped.
            if (amount <= 0) continue;
            var foreign = payment.Currency is not null;
            payments.Add(new FiscalPaymentDto(payment.MethodName ?? payment.Method.ToString(),
                FiscalPaymentCodes.Default(payment.Method.ToString(), foreign), amount, foreign,
                payment.Currency, foreign ? payment.ForeignAmount : null));
            remaining -= amount;
        }
        // Pie: equivalencia en la moneda de referencia y número de venta.
        var footer = new List<string>();
        // The equivalence line only appears with a positive rate. Example: total 1600 at rate 40
        // shows 40.00. This rounding uses the decimal default (to even), unlike the line prices,
        // which round away from zero.
        if (sale.ReferenceCurrency is { } currency && sale.OfficialRate is { } bcv and > 0)
            footer.Add($"Equivale a {currency} {Math.Round(Math.Abs(sale.Total) / bcv, 2):N2} (BCV {bcv:N2})");
        footer.Add("Venta " + sale.Number);
        return new FiscalDocumentDto(sale.Id,
            kind == FiscalDeviceDocumentKind.CreditNote ? FiscalDocumentKind.CreditNote : FiscalDocumentKind.Invoice,
            sale.CustomerDocument, sale.CustomerName, customer?.Address, lines, payments,
            Math.Abs(sale.Total), reference, footer, sale.Number);
    }

    // La evidencia se CAPTURA (la confirma el ticket de serie/Z), no se recalcula.
    public async Task ConfirmAsync(Guid saleId, ConfirmFiscalDeviceRequest request, CancellationToken ct)
    {
        var document = await data.FirstOrDefaultAsync(
                           data.Query<FiscalDeviceDocument>().Where(d => d.SaleId == saleId), ct)
                       ?? throw AppException.NotFound("fiscal_device.not_found",
                           "Esta venta no se imprime en impresora fiscal.");
        // A repeated confirmation keeps the first evidence and is not an error.
        if (document.IsPrinted) return; // ya con evidencia
        document.Confirm(request.Number, request.MachineSerial, request.ZNumber, clock.UtcNow);
        await uow.SaveChangesAsync(ct);
    }

    // La impresora rechazó la orden: se guarda el error y la venta sigue sin imprimir.
    public async Task FailAsync(Guid saleId, FailFiscalDeviceRequest request, CancellationToken ct)
    {
        // Reporting a failure on a printed document throws the already-printed conflict.
        var document = await PendingDocAsync(saleId, ct);
        // A blank error is stored as a placeholder, so a failed row always has text.
        document.Fail(string.IsNullOrWhiteSpace(request.Error) ? "Sin detalle" : request.Error.Trim());
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Unlike PendingDocAsync, this returns the row whether printed or not, and null when the sale
    /// has no fiscal-printer row.
    /// </summary>
    public async Task<FiscalDeviceDocument?> FindAsync(Guid saleId, CancellationToken ct)
        => await data.FirstOrDefaultAsync(
            data.Query<FiscalDeviceDocument>().Where(d => d.SaleId == saleId), ct);

    private async Task<FiscalDeviceDocument> PendingDocAsync(Guid saleId, CancellationToken ct)
    {
        var document = await data.FirstOrDefaultAsync(
                           data.Query<FiscalDeviceDocument>().Where(d => d.SaleId == saleId), ct)
                       ?? throw AppException.NotFound("fiscal_device.not_found",
                           "Esta venta no se imprime en impresora fiscal.");
        if (document.IsPrinted)
            throw AppException.Conflict("fiscal_device.already_printed",
                $"Esta venta ya salió por la impresora fiscal con el número {document.Number}.");
        return document;
    }

    /// <summary>La alícuota del código fiscal.</summary>
    public static FiscalTaxSlot Slot(string taxCode, decimal percent) => taxCode.ToUpperInvariant() switch
    {
        "G" => FiscalTaxSlot.Rate1,
        "R" => FiscalTaxSlot.Rate2,
        "A" => FiscalTaxSlot.Rate3,
        _ when percent <= 0 => FiscalTaxSlot.Exempt,
        // Sin código, la alícuota manda.
        _ when percent == 16 => FiscalTaxSlot.Rate1,
        _ when percent == 8 => FiscalTaxSlot.Rate2,
        _ => FiscalTaxSlot.Rate3,
    };
}
