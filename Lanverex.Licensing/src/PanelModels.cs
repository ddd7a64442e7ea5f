using System;

namespace Lanverex.Licensing;

/// <summary>
/// Estructura estandarizada de error que devuelve el Panel cuando la operación falla.
/// </summary>
public sealed record PanelError(string Code, string Message);

/// <summary>
/// Payload que envía el cliente Desktop al Panel para obtener un token.
/// </summary>
public sealed record PanelTokenRequest(Guid InstallationId, string Fingerprint, string License);

/// <summary>
/// Payload para refrescar un token sin reenviar la llave completa (usa el refresh token).
/// </summary>
public sealed record PanelRefreshRequest(Guid InstallationId, string Fingerprint, string RefreshToken);
