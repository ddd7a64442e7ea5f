namespace Lanverex.Contracts;

/// <summary>Información del sistema — versión e identidad del servidor, y la marca del tenant activo.</summary>
public interface ISystemClient
{
    /// <summary>GET /api/info (AllowAnonymous — el cliente la consulta antes de hacer login).</summary>
    Task<ServerInfoDto> GetServerInfoAsync(CancellationToken ct = default);

    /// <summary>GET /api/brand (AllowAnonymous — el cliente la consulta antes de hacer login) — nombre y colores del tenant activo.</summary>
    Task<BrandDto> GetBrandAsync(CancellationToken ct = default);

    /// <summary>URL de un archivo de la carpeta pública de marca del tenant activo (estilo <c>ISettingsClient.BusinessLogoUrl</c>).</summary>
    string BrandAssetUrl(string file);

    /// <summary>Descarga los bytes de un archivo de marca.</summary>
    Task<byte[]> GetBrandAssetAsync(string file, CancellationToken ct = default);
}
