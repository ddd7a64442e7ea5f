using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Piezas del POS (P3.24): números de serie a la venta, copia del comprobante, pantalla del
/// cliente, mensajes de la pantalla y ajustes rápidos del POS.
/// </summary>
public interface IPosExtrasClient
{
    /// <summary>Pone serie(s) a un renglón del borrador antes de cobrar.</summary>
    Task<DraftDto> SetSerialsAsync(Guid draftId, Guid lineId, SetSerialsRequest request, CancellationToken ct = default);

    /// <summary>Copia de una venta como documento para imprimir.</summary>
    Task<PrintDocumentDto> GetSaleCopyPrintAsync(Guid saleId, CancellationToken ct = default,
        Guid? authorizationId = null);

    /// <summary>Lectura de la pantalla del cliente de la caja.</summary>
    Task<CustomerDisplayDto> GetCustomerDisplayAsync(Guid registerId, CancellationToken ct = default);

    /// <summary>Publica el estado de la caja para su pantalla del cliente.</summary>
    Task PublishCustomerDisplayAsync(Guid registerId, CustomerDisplayDto state, CancellationToken ct = default);

    /// <summary>Mensajes de la pantalla del cliente.</summary>
    Task<IReadOnlyList<string>> GetDisplayMessagesAsync(CancellationToken ct = default);

    /// <summary>Ajustes rápidos del POS; los guarda el administrador en Configuración.</summary>
    Task<RetailSettingsDto> GetRetailSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Sends the full settings object rather than single fields, so start from the result of
    /// GetRetailSettingsAsync. The returned object is the one to keep showing.
    /// </summary>
    Task<RetailSettingsDto> SaveRetailSettingsAsync(RetailSettingsDto settings, CancellationToken ct = default);

    /// <summary>Activa/desactiva el modo restaurante; devuelve el estado de la licencia.</summary>
    Task<LicenseStatusDto> SetRestaurantModeAsync(bool enabled, CancellationToken ct = default);
}
