using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Envío de comprobantes al cliente por correo (SMTP) o WhatsApp. La implementación de las
/// apps llama a los endpoints de <c>Lanverex.Api.Sales.MessagingEndpoints</c>.
/// </summary>
public interface IMessagingClient
{
    /// <summary>Credenciales SMTP y la política de envío.</summary>
    Task<MessagingSettingsDto> GetMessagingSettingsAsync(CancellationToken ct = default);

    /// <summary>Guarda las credenciales SMTP y la política.</summary>
    Task<MessagingSettingsDto> SaveMessagingSettingsAsync(SaveMessagingSettingsRequest request, CancellationToken ct = default);

    /// <summary>Canales disponibles.</summary>
    Task<MessagingChannelsDto> GetMessagingChannelsAsync(CancellationToken ct = default);

    /// <summary>Envía un comprobante de venta ya emitida (correo del cliente de la venta o el indicado).</summary>
    Task<SendResultDto> SendSaleAsync(System.Guid saleId, SendDocumentRequest request, CancellationToken ct = default);

    /// <summary>Prueba de envío SIN venta real.</summary>
    Task<SendResultDto> TestMessagingAsync(SendDocumentRequest request, CancellationToken ct = default);
}
