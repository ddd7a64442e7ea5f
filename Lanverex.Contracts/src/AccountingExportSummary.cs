namespace Lanverex.Contracts;

/// <summary>Conteos/saldos del periodo que un proveedor de contabilidad reporta al cerrar: cuántos
/// docs y asientos se exportaron, y Debe/Haber cuadrados sobre el diario (paridad con «exportar a
/// contabilidad» Square→QuickBooks/Xero). ClosesPeriod indica que la exportación implicó
/// «cerrar el periodo» en el conector.</summary>
public sealed record AccountingExportSummary(
    int Sales, int Purchases, int CashSessions, int JournalLines,
    decimal Debits, decimal Credits, bool ClosesPeriod = false);
