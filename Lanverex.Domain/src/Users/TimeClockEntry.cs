using Lanverex.Domain.Common;

namespace Lanverex.Domain.Users;

/// <summary>Una jornada del personal: la entrada y, cuando marca la salida, la
/// salida. Sirve de control de asistencia. Una entrada con <see cref="OutUtc"/>
/// nulo es una jornada abierta —el personal todavía no marcó la salida—.</summary>
public class TimeClockEntry : Entity
{
    /// <summary>
    /// Kept only for EF Core materialization; domain code goes through the public constructor.
    /// </summary>
    private TimeClockEntry() => UserName = string.Empty; // EF Core

    public TimeClockEntry(Guid userId, string userName, DateTime inUtc, string terminal)
    {
        UserId = userId;
        UserName = userName;
        InUtc = inUtc;
        // The terminal name is trimmed and cut to 80 characters, and blank becomes null. For
        // example, a 100-character name keeps its first 80.
        InTerminal = Clean(terminal);
    }

    /// <summary>Quién marca la asistencia. El nombre queda copiado porque un usuario se desactiva pero
    /// no se borra.</summary>
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }

    public DateTime InUtc { get; private set; }
    public DateTime? OutUtc { get; private set; }

    /// <summary>El terminal donde marcó, recortado a 80 caracteres.</summary>
    public string? InTerminal { get; private set; }
    public string? OutTerminal { get; private set; }

    /// <summary>Quién cerró la jornada.</summary>
    public string? ClosedBy { get; private set; }

    public bool IsOpen => OutUtc is null;
    /// <summary>Horas de la jornada, con dos decimales; 0 si todavía no marca la salida.</summary>
    public double Hours => OutUtc is { } out_ ? Math.Round((out_ - InUtc).TotalHours, 2) : 0;

    /// <summary>Marca la salida. Una jornada de más de 24 horas se rechaza.</summary>
    public void ClockOut(DateTime outUtc, string? terminal, string? closedBy = null)
    {
        // The checks run before any assignment, so a rejected call leaves the entry open and
        // unchanged.
        if (!IsOpen) throw new DomainException("attendance.closed", "Esa entrada ya tiene salida.");
        // A clock-out equal to the clock-in is also rejected.
        if (outUtc <= InUtc) throw new DomainException("attendance.out_before_in", "La salida debe ser después de la entrada.");
        // The limit is strict: exactly 24 hours is accepted and 24 h plus one tick is not.
        if (outUtc - InUtc > TimeSpan.FromHours(24))
            throw new DomainException("attendance.too_long", "Un turno no puede pasar de 24 horas.");

        OutUtc = outUtc;
        OutTerminal = Clean(terminal);
        ClosedBy = closedBy;
    }

    /// <summary>
    /// Trim runs before the length cut, so surrounding spaces do not count toward the 80.
    /// </summary>
    private static string? Clean(string? terminal) =>
        string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim()[..Math.Min(terminal.Trim().Length, 80)];
}
