namespace Lanverex.Licensing;

/// <summary>
/// Pure license state logic, without I./O. or window (Rec.: separation DialogService/Logic).
/// 
/// Principle: the new expiration must be reached the application does not deny
/// use: consultation, export and backup remain permitted; only selling is blocked by
/// LimitsEnforcer (lackout -> reduction -> non commercial read-only).
/// 
/// Time manipulation: LanveRex has a local DB and allows offline use, so
/// it cannot be eliminated; it is detected when the system date moves earlier than the
/// last recorded UTC (LastSeenUtc), and ClockTolerance avoids false positives due to
/// NTP adjustments or time zone changes.
/// </summary>
public static class LicenseEvaluator
{
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(48);
    public const int DefaultDemoDays = 15;
    public const int WarningDays = 7;

    public static LicenseEvaluation Evaluate(
        LicensePayload? license,
        string fingerprint,
        DateTime nowUtc,
        DateTime? lastSeenUtc,
        DateTime? localDemoStartUtc,
        int demoDays = DefaultDemoDays)
    {
        // This runs first, so a clock set back overrides any license or demo. With 48 hours of
        // tolerance, moving 47 hours earlier than the last seen time passes, but 49 hours is
        // flagged.
        if (lastSeenUtc is { } seen && nowUtc < seen - ClockTolerance)
            return new LicenseEvaluation(LicenseMode.ClockTampered, false, license?.ExpiresUtc, null,
                $"La fecha del equipo ({nowUtc.ToLocalTime():d}) es anterior a la última " +
                $"registrada ({seen.ToLocalTime():d}). Corrija la fecha y la hora para seguir vendiendo.");

        if (license is null)
        {
            // With no license and no demo start, nothing is running.
            if (localDemoStartUtc is not { } start)
                return new LicenseEvaluation(LicenseMode.None, false, null, null,
                    "Sin licencia. Active la demo o ingrese su clave de licencia.");
            return ByDate(LicenseMode.Demo, start.AddDays(demoDays), nowUtc, "Demo");
        }

        // The fingerprint match ignores case. It is checked before State, so a suspended license
        // on another machine reports WrongMachine.
        if (!string.Equals(license.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            return new LicenseEvaluation(LicenseMode.WrongMachine, false, license.ExpiresUtc, null,
                "La licencia pertenece a otro equipo. Pida a soporte que la transfiera a este PC.");

        return license.State switch
        {
            LicenseState.Suspended => new LicenseEvaluation(LicenseMode.Suspended, false,
                license.ExpiresUtc, null,
                "La licencia está suspendida. Puede consultar y exportar; para vender, comuníquese con soporte."),
            LicenseState.Revoked => new LicenseEvaluation(LicenseMode.Revoked, false, license.ExpiresUtc, null,
                "La licencia fue revocada. Contacte a soporte."),
            _ when license.ExpiresUtc is null
                => new LicenseEvaluation(LicenseMode.Licensed, true, null, null, "Licencia perpetua activa."),
            _ => ByDate(license.IsDemo ? LicenseMode.Demo : LicenseMode.Licensed,
                license.ExpiresUtc.Value, nowUtc, license.IsDemo ? "Demo" : "Licencia")
        };
    }

    private static LicenseEvaluation ByDate(LicenseMode mode, DateTime expiresUtc, DateTime nowUtc, string label)
    {
        // The expiry instant itself already counts as expired. The mode becomes Expired whatever
        // was passed in.
        if (nowUtc >= expiresUtc)
            return new LicenseEvaluation(LicenseMode.Expired, false, expiresUtc, 0,
                $"{label} vencida el {expiresUtc.ToLocalTime():d}. Puede consultar, exportar y respaldar; " +
                "para vender, renueve o ingrese su licencia.");

        // Rounds up: 1 hour left gives 1 day, and 7.2 days gives 8, which is above WarningDays.
        var days = (int)Math.Ceiling((expiresUtc - nowUtc).TotalDays);
        var message = days <= WarningDays
            ? $"{label}: quedan {days} día(s). Renueve para no interrumpir las ventas."
            : $"{label} vigente hasta el {expiresUtc.ToLocalTime():d}.";
        return new LicenseEvaluation(mode, true, expiresUtc, days, message);
    }
}
