using System.Collections.Concurrent;
using Lanverex.Application;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Cupo de terminales conectadas por plataforma, leído de la licencia y aplicado al presentarse
/// cada usuario.
/// </summary>
public sealed class TerminalAdmission(LicenseService licenses, TimeProvider time)
{
    /// <summary>
    /// Cuánto se da una terminal por perdida. Largo a propósito: no hay manera honesta de saber
    /// si la app se cerró o solamente está inactiva, y una terminal que solo visualiza puede
    /// pasarse horas sin hacer nada.
    /// </summary>
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromHours(12);

    /// <summary>
    /// Keys compare case-insensitively, so the same device ID in a different case counts as one
    /// terminal. Expired entries are never pruned. They simply stop counting.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Kind, DateTime Seen)> _terminals = new(StringComparer.OrdinalIgnoreCase);

    public static string PlatformOf(string? platform)
    {
        // Order matters: a string containing both "android" and "windows" maps to Android. Null or
        // empty input maps to Web.
        return (platform ?? "").ToLowerInvariant() switch
        {
            var p when p.Contains("android") => "Android",
            var p when p.Contains("ios") || p.Contains("maccatalyst") => "iOS",
            var p when p.Contains("winui") || p.Contains("windows") => "Windows",
            _ => "Web"
        };
    }

    /// <summary>Cuántas terminales estuvieron activas dentro de la ventana de actividad.</summary>
    public int ActiveCount
    {
        get
        {
            var since = time.GetUtcNow().UtcDateTime - ActiveWindow;
            return _terminals.Values.Count(t => t.Seen > since);
        }
    }

    /// <summary>
    /// Suelta la terminal a propósito, sin esperar a que venza su ventana de actividad.
    /// </summary>
    public void Release(string? platform, string? deviceId, string? terminalName)
    {
        _terminals.TryRemove(Key(PlatformOf(platform), deviceId, terminalName), out _);
    }

    private static string Key(string kind, string? deviceId, string? terminalName)
        => kind + ":" + (string.IsNullOrWhiteSpace(deviceId) ? terminalName ?? "desconocido" : deviceId);

    /// <summary>
    /// Registra la presencia de una terminal; una nueva se rechaza si la licencia no incluye su
    /// plataforma o si ya se alcanzó el cupo.
    /// </summary>
    public void Admit(string? platform, string? deviceId, string? terminalName)
    {
        var kind = PlatformOf(platform);
        var key = Key(kind, deviceId, terminalName);
        var now = time.GetUtcNow().UtcDateTime;

        // Una terminal que ya estaba dentro sólo se refresca.
        if (_terminals.ContainsKey(key))
        {
            _terminals[key] = (kind, now);
            return;
        }

        var allowed = LicenseService.Terminals(licenses.Payload).For(kind);
        var since = now - ActiveWindow;
        // Only terminals of the same platform count toward that platform's quota.
        var active = _terminals.Values.Count(t => t.Kind == kind && t.Seen > since);

        // Checked before the count, so a platform absent from the licence gets its own error
        // instead of a limit of zero.
        if (allowed <= 0)
        {
            throw AppException.Forbidden(
                "license.platform_not_included",
                $"La licencia no incluye terminales {kind}. Contacte a su distribuidor para ampliarla.");
        }

        if (active >= allowed)
        {
            throw AppException.Forbidden(
                "license.terminal_limit",
                $"Se alcanzó el máximo de {allowed} terminal(es) {kind} de la licencia. Salga (Salir o Cerrar sesión) en otro equipo, o amplíe la licencia. Un equipo que no se usa deja libre su cupo a las 12 horas.");
        }

        _terminals[key] = (kind, now);
    }
}
