using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// How the license reads on screen — the same short words everywhere for its
/// mode, kind and modules.
/// </summary>
public static class LicenseText
{
    /// <summary>The license mode as one short line, for a status chip or a bar.</summary>
    public static string Short(LicenseStatusDto? s)
        => s?.Mode switch
        {
            null => "—",
            "Demo" => s.DaysLeft is { } d ? $"Demo · {d} día(s)" : "Demo",
            "Licensed" => s.ExpiresUtc is { } until ? $"Activa hasta {Date(until)}" : "Perpetua",
            "Expired" => "Vencida",
            "Revoked" => "Revocada",
            "Suspended" => "Suspendida",
            "WrongMachine" => "De otro equipo",
            "ClockTampered" => "Revise la fecha",
            _ => "Sin activar",
        };

    /// <summary>
    /// Unknown kinds show a dash rather than the raw value.
    /// </summary>
    public static string Kind(string kind) => kind switch
    {
        "Demo" => "Demo",
        "Subscription" => "Suscripción",
        "Perpetual" => "Perpetua",
        _ => "—",
    };

    /// <summary>
    /// Unknown modules fall through under their own name, so a new module still shows something
    /// readable.
    /// </summary>
    public static string Module(string module) => module switch
    {
        "Core" => "Núcleo",
        "Retail" => "Retail",
        "Restaurant" => "Restaurante/bar",
        "EInvoicing" => "Facturación electrónica",
        _ => module,
    };

    /// <summary>A license instant in business time — the server stamps UTC.</summary>
    public static string Date(DateTime? utc)
        => utc is { } d ? BusinessTime.ToBusinessTime(d).ToString("dd/MM/yyyy") : "—";
}
