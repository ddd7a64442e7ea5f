namespace Lanverex.Contracts;

/// <summary>Rutas del adaptador facturador externo, todas bajo <c>api/externa/v1</c>. Paralelo conceptual a
/// <see cref="ApiRoutes.Prefix"/> (<c>/api/v1</c>): es contrato versionado.</summary>
public static class ExternalApiRoutes
{
    /// <summary>
    /// This uses the externa segment with its own v1, and its version is not derived from
    /// ApiRoutes.CurrentVersion.
    /// </summary>
    public const string Prefix = "api/externa/v1";

    /// <summary>Cabecera de idempotencia: el cliente genera la clave antes del primer intento.</summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>Prefijo visible de las API keys de comerciante.</summary>
    public const string KeyPrefix = "nxk_live_";
}
