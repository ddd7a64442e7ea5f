/*
 * Records attendance punches and reports on them. PunchAsync checks a PIN and
 * PunchWithFingerprintAsync identifies the user from a fingerprint image; both then hand off to
 * PunchVerifiedAsync. That method checks the device against the approved terminals, opens or
 * closes a time-clock entry, audits and saves, and then totals the hours the user has finished
 * today. ReportAsync and CloseAsync require the "users.manage" permission and work with local
 * dates and times in the business time zone. Each operation queues its changes on data and audit
 * and commits them with one uow.SaveChangesAsync call.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Auth;

/// <summary>
/// Marcaje y reporte de asistencia. Los usuarios marcan con su PIN o, si los administradores les
/// registraron la huella, colocándola en el lector. "Hoy" y "horas trabajadas" se cuentan en la
/// zona horaria de la empresa.
/// </summary>
public sealed class AttendanceService(IDataStore data, IUnitOfWork uow, IUserRepository users,
    IPasswordHasher hasher, IAuditLog audit, IClock clock, ReferenceData reference,
    IOptions<SecurityOptions> options, FingerprintService fingerprints, LoginAttemptThrottle throttle,
    ITerminalGate? terminals = null)
{
    public async Task<PunchResultDto> PunchAsync(PunchRequest request, CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        var opt = options.Value;

        var user = await users.GetAsync(request.UserId, ct);
        if (user is null || !user.IsActive) throw AppException.Unauthorized("auth.invalid", "Usuario o PIN incorrecto.");
        if (user.IsLocked(now)) throw new AppException(AppErrorKind.Locked, "auth.locked", "Usuario bloqueado por intentos fallidos. Intente más tarde.");
        if (!user.AllowsPin) throw AppException.Forbidden("auth.fingerprint_only", "Este usuario marca con su huella: póngala en el lector.");

        // A wrong or empty PIN counts against the user and may lock the account according to the
        // security options. The save runs before the throw, so the counter and the audit entry
        // persist even though the request fails.
        if (string.IsNullOrEmpty(request.Pin) || !hasher.Verify(request.Pin, user.PinHash))
        {
            user.RegisterFailedAttempt(now, opt.MaxFailedAttempts, TimeSpan.FromMinutes(opt.LockoutMinutes), TimeSpan.FromMinutes(opt.MaxLockoutMinutes));
            audit.Add(new AuditEntry(now, "auth.login_failed", user.Id, null, request.Terminal, "asistencia"));
            await uow.SaveChangesAsync(ct);
            throw AppException.Unauthorized("auth.invalid", "Usuario o PIN incorrecto.");
        }

        return await PunchVerifiedAsync(user, request.Terminal, request.DeviceId, now, ct);
    }

    public async Task<PunchResultDto> PunchWithFingerprintAsync(FingerprintPunchRequest request, CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        // Fingerprint attempts are throttled per device key, up to MaxLoginAttemptsPerMinute. The
        // using statement releases the turn when the method exits by any path. The PIN path relies
        // on the per-user failure counter instead.
        using var turn = await throttle.EnterAsync(AuthService.DeviceKey(request.DeviceId), now, options.Value.MaxLoginAttemptsPerMinute, ct);

        var user = await fingerprints.IdentifyAsync(request.Image, ct);
        // No user is known when the print is not recognized, so the audit entry has a null user id
        // and no failed-attempt count is recorded.
        if (user is null || !user.IsActive || !user.AllowsFingerprint)
        {
            audit.Add(new AuditEntry(now, "auth.login_failed", null, null, request.Terminal, "asistencia: huella no reconocida"));
            await uow.SaveChangesAsync(ct);
            throw AppException.Unauthorized("auth.fingerprint", "Huella no reconocida. Intente de nuevo o marque con su nombre.");
        }
        if (user.IsLocked(now)) throw new AppException(AppErrorKind.Locked, "auth.locked", "Usuario bloqueado por intentos fallidos. Intente más tarde.");

        return await PunchVerifiedAsync(user, request.Terminal, request.DeviceId, now, ct);
    }

    // Una vez confirmada la identidad (PIN o huella) el marcaje decide entrada/salida y guarda la bitácora.
    private async Task<PunchResultDto> PunchVerifiedAsync(User user, string terminal, string? deviceId, DateTime now, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        // With no terminal gate injected, approval defaults to required. A missing or blank device
        // id is then always rejected.
        if (terminals?.ApprovalRequired ?? true)
        {
            var device = deviceId?.Trim();
            var approved = !string.IsNullOrEmpty(device) && await data.AnyAsync<RegisteredTerminal>(
                data.Query<RegisteredTerminal>().Where(t => t.DeviceId == device && t.Status == TerminalStatus.Approved), ct);
            if (!approved) throw AppException.Forbidden("attendance.terminal", "Este equipo no está autorizado para marcar asistencia.");
        }
        // The login is recorded only after the terminal check passes.
        user.RegisterSuccessfulLogin(now);
        // Finds the user's most recent entry that has no clock-out yet.
        var open = await data.FirstOrDefaultAsync(data.Query<TimeClockEntry>().Where(e => e.UserId == user.Id && e.OutUtc == null).OrderByDescending(e => e.InUtc), ct);

        bool isIn;
        // Only an open entry less than 20 hours old is closed. For example, a clock-in at 08:00
        // followed by a punch at 03:00 the next day (19 h) is a clock-out, but a punch at 05:00
        // (21 h) starts a new entry. The older entry stays open until CloseAsync is used.
        if (open is not null && now - open.InUtc <= TimeSpan.FromHours(20))
        {
            open.ClockOut(now, terminal);
            isIn = false;
        }
        else
        {
            data.Add(new TimeClockEntry(user.Id, user.DisplayName, now, terminal));
            isIn = true;
        }
        audit.Add(new AuditEntry(now, isIn ? "attendance.in" : "attendance.out", user.Id, null, terminal));
        await uow.SaveChangesAsync(ct);

        // Local midnight is converted to UTC. Only entries that started at or after it and are
        // already closed count toward today's total, so a shift that began before midnight is
        // excluded.
        var localToday = DateOnly.FromDateTime(clock.ToLocal(now, business.TimeZoneId));
        var dayStart = clock.LocalToUtc(localToday.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        var worked = await data.ListAsync(data.Query<TimeClockEntry>().Where(e => e.UserId == user.Id && e.InUtc >= dayStart && e.OutUtc != null), ct);
        var hours = worked.Sum(e => e.Hours);

        return new PunchResultDto(user.DisplayName, isIn, now, Math.Round(hours, 2));
    }

    public async Task<AttendanceReportDto> ReportAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("users.manage");
        // A reversed range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        var start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz);
        // The end bound is exclusive and falls at the start of the day after "to". For example,
        // from = to = 5 March covers local 00:00 on 5 March up to 00:00 on 6 March.
        var end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz);

        var entries = await data.ListAsync(data.Query<TimeClockEntry>()
            .Where(e => e.InUtc >= start && e.InUtc < end).OrderBy(e => e.UserName).ThenBy(e => e.InUtc), ct);

        // Days worked are counted as distinct local clock-in dates. Open entries are also counted
        // separately, and the summaries are sorted by user name.
        var summary = entries.GroupBy(e => e.UserId).Select(g => new AttendanceSummaryDto(
            g.Key, g.First().UserName,
            g.Select(e => DateOnly.FromDateTime(clock.ToLocal(e.InUtc, tz))).Distinct().Count(),
            Math.Round(g.Sum(e => e.Hours), 2),
            g.Count(e => e.IsOpen))).OrderBy(s => s.User).ToList();

        return new AttendanceReportDto(from, to,
            summary, entries.Select(ToDto).ToList());
    }

    /// <summary>El administrador cierra una marca que el usuario olvidó (la hora de salida se captura en hora local).</summary>
    public async Task<AttendanceEntryDto> CloseAsync(Actor actor, Guid id, CloseAttendanceRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");
        var entry = await data.FirstOrDefaultAsync(data.Query<TimeClockEntry>().Where(e => e.Id == id), ct)
            ?? throw AppException.NotFound("attendance.not_found", "La marca no existe.");
        var tz = (await reference.BusinessAsync(ct)).TimeZoneId;
        // The kind is forced to Unspecified so the value is read as wall time in the business
        // zone, whatever kind the request carried.
        var outUtc = clock.LocalToUtc(DateTime.SpecifyKind(request.OutLocal, DateTimeKind.Unspecified), tz);
        if (outUtc > clock.UtcNow) throw new AppException(AppErrorKind.Validation, "attendance.future", "La salida no puede quedar en el futuro.");
        // The administrator's terminal and name are stored as the closing terminal and closer.
        entry.ClockOut(outUtc, actor.Terminal, actor.DisplayName);
        // The audit text shows the local time exactly as it was entered.
        audit.Add(new AuditEntry(clock.UtcNow, "attendance.closed_by_admin", actor.UserId, null, actor.Terminal, $"{entry.UserName}: salida {request.OutLocal:dd/MM/yyyy HH:mm}"));
        await uow.SaveChangesAsync(ct);
        return ToDto(entry);
    }

    private static AttendanceEntryDto ToDto(TimeClockEntry e) => new(
        e.Id, e.UserId, e.UserName, e.InUtc, e.OutUtc, e.Hours, e.InTerminal, e.OutTerminal, e.ClosedBy);
}
