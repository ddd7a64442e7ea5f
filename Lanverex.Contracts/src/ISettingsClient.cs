namespace Lanverex.Contracts;

/// <summary>Datos del negocio que imprime el ticket. Se leen y se guardan en tiempo
/// real; nada que imprimir depende de haberlos pedido antes. No son las cuentas
/// bancarias ni lo que va en el mensaje de abajo del ticket — eso lo administra
/// <c>ITaxSettingsClient</c>.</summary>
public interface ISettingsClient
{
    Task<BusinessSettingsDto> GetBusinessAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the settings as stored, which the caller should keep instead of its own copy.
    /// </summary>
    Task<BusinessSettingsDto> SaveBusinessAsync(BusinessSettingsDto settings, CancellationToken ct = default);

    /// <summary>
    /// Logo upload and delete return the whole BusinessSettingsDto. Pass its version to
    /// BusinessLogoUrl so the URL changes with the logo.
    /// </summary>
    Task<BusinessSettingsDto> UploadBusinessLogoAsync(System.IO.Stream content, string fileName, CancellationToken ct = default);

    Task<BusinessSettingsDto> DeleteBusinessLogoAsync(CancellationToken ct = default);

    /// <summary>URL del logo con versión del servidor — mismo patrón que
    /// <c>IStoreClient.PaymentMethodImageUrl</c>.</summary>
    string BusinessLogoUrl(string version);
}
