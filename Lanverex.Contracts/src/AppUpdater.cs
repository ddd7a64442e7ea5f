namespace Lanverex.Contracts;

/// <summary>
/// DTO de estado del updater de la app (estado de actualización del equipo).
/// </summary>
public sealed record UpdateStatusDto(
    string CurrentVersion,
    bool Supported,
    string? AvailableVersion,
    DateTime? LastCheckUtc,
    string Message,
    bool ReadyToApply = false,
    string? Notes = null,
    bool InProgress = false,
    bool Mandatory = false);

/// <summary>
/// Versión de la caja publicada en el servidor.
/// </summary>
public sealed record PosReleaseDto(
    string Version,
    string? Url,
    string? Sha256,
    long? SizeBytes,
    string? Notes,
    DateTime? PublishedUtc,
    bool Mandatory = false);

/// <summary>
/// Contrato de auto-actualización del ejecutable POS.
/// </summary>
public interface IAppUpdater
{
    /// <summary>
    /// Plataforma del updater; por defecto "windows".
    /// </summary>
    string Platform => "windows";

    /// <summary>
    /// True si esta plataforma SÍ puede actualizarse.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// True si el motor consulta al arrancar; por defecto false.
    /// </summary>
    bool ChecksOnStart => false;

    /// <summary>
    /// Compara la versión instalada contra el release publicado por el servidor.
    /// </summary>
    Task<UpdateStatusDto> CheckAsync(
        PosReleaseDto serverRelease,
        CancellationToken ct = default,
        IProgress<int>? progress = null);

    /// <summary>
    /// Aplica la actualización y reinicia la app. En fallo devuelve un motivo.
    /// </summary>
    Task<string?> ApplyAndRestartAsync(CancellationToken ct = default);

    /// <summary>
    /// Reabre la app tras una actualización aplicada.
    /// </summary>
    void ReopenAfterServerUpdate();
}

/// <summary>
/// Implementación inerte: no hay binario que sustituir aquí.
/// </summary>
public sealed class NoAppUpdater : IAppUpdater
{
    /// <summary>
    /// Platform and ChecksOnStart are not overridden, so this variant still reports "windows" and
    /// never checks on start; only IsSupported marks it as unable to update.
    /// </summary>
    public bool IsSupported => false;

    /// <summary>
    /// The release, token and progress are ignored. The status always has Supported and
    /// ReadyToApply false, no available version, and a dash for the current version, so it offers
    /// nothing to apply.
    /// </summary>
    public Task<UpdateStatusDto> CheckAsync(
        PosReleaseDto serverRelease,
        CancellationToken ct = default,
        IProgress<int>? progress = null)
        => Task.FromResult(new UpdateStatusDto(
            "—",
            false,
            null,
            null,
            "En el navegador la caja siempre usa la versión del servidor.",
            false,
            null,
            false,
            false));

    /// <summary>
    /// Null means no failure reason, so callers see success although nothing was replaced or
    /// restarted.
    /// </summary>
    public Task<string?> ApplyAndRestartAsync(CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// Deliberately empty, since no update is ever applied here.
    /// </summary>
    public void ReopenAfterServerUpdate() { }
}
