using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Clientes: el maestro del catálogo, búsqueda por documento, importación
/// e historial de compras.
/// </summary>
public interface ICustomerClient
{
    /// <summary>
    /// Paged with skip and take as row offsets, 50 rows by default. The search may be null.
    /// </summary>
    Task<PagedResult<CustomerDto>> GetCustomersAsync(string? search, int skip = 0, int take = 50,
        CancellationToken ct = default);

    /// <summary>
    /// The id is nullable, as in the other save calls of these contracts.
    /// </summary>
    Task<CustomerDto> SaveCustomerAsync(Guid? id, SaveCustomerRequest request, CancellationToken ct = default);

    /// <summary>Resuelve identificador+tipo para localizar por cédula/NIT/RUC.</summary>
    Task<CustomerLookupDto> LookupCustomerAsync(CustomerDocType docType, string number,
        CancellationToken ct = default);

    /// <summary>
    /// Takes only the customer id and returns nothing.
    /// </summary>
    Task SuppressCustomerAsync(Guid id, CancellationToken ct = default);

    /// <summary>Importa clientes desde un archivo.</summary>
    Task<ImportResultDto> ImportCustomersAsync(Stream content, string fileName, CancellationToken ct = default);

    /// <summary>Historial de compras del cliente.</summary>
    Task<CustomerHistoryDto> GetCustomerHistoryAsync(Guid id, CancellationToken ct = default);
}
