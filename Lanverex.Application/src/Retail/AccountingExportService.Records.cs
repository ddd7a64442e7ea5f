using Lanverex.Contracts;

namespace Lanverex.Application.Retail;

public sealed partial class AccountingExportService
{
    /// <summary>
    /// Una línea del comprobante tal como se contabilizó: la fecha de
    /// contabilización, el comprobante, la cuenta, el tercero, el detalle y
    /// el debe y el haber de la línea.
    /// </summary>
    public sealed record JournalLine(DateOnly Date, string Voucher, string Account, string ThirdPartyId, string ThirdParty, string Detail, decimal Debit, decimal Credit);

    /// <summary>
    /// El lote entero como DATOS ESTRUCTURADOS, no como un dibujo: cada hoja en
    /// el orden en que el contador la entrega, los totales del período y las
    /// líneas del comprobante con la fecha con la que se contabilizaron y las
    /// cuentas de cada línea.
    /// </summary>
    internal sealed record Book(IReadOnlyList<ExportRequest> Sheets, AccountingExportSummary Summary, IReadOnlyList<JournalLine> Journal);
}
