using System;
using System.Threading.Tasks;
using System.Threading;

namespace Lanverex.Contracts;

/// <summary>
/// Preview and export take the same range and electronic flag. Pass identical values for the
/// summary to describe the file that gets generated.
/// </summary>
public interface IAccountingClient
{
    /// <summary>Catálogo contable del comercio actual.</summary>
    Task<AccountingAccountsDto> GetAccountingAccountsAsync(CancellationToken ct = default);

    /// <summary>Guarda el catálogo contable del comercio actual.</summary>
    Task<AccountingAccountsDto> SaveAccountingAccountsAsync(AccountingAccountsDto accounts, CancellationToken ct = default);

    /// <summary>Resumen del archivo a generar.</summary>
    Task<AccountingExportSummary> PreviewAccountingExportAsync(DateOnly from, DateOnly to, bool? electronic = null, CancellationToken ct = default);

    /// <summary>Genera el archivo de contabilidad del lapso y lo entrega para descarga.</summary>
    Task<byte[]> ExportAccountingAsync(DateOnly from, DateOnly to, bool? electronic = null, CancellationToken ct = default);
}
