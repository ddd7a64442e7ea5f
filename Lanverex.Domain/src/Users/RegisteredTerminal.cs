using Lanverex.Domain.Common;

namespace Lanverex.Domain.Users;

/// <summary>
/// Un equipo que pidió entrar: nace pendiente y un administrador lo autoriza o lo desautoriza.
/// Puede tener una caja fija y ser tomapedidos.
/// </summary>
public class RegisteredTerminal : Entity
{
    private RegisteredTerminal()
    {
        DeviceId = string.Empty;
        Name = string.Empty;
    }

    public RegisteredTerminal(string deviceId, string? name, string? platform, DateTime nowUtc)
    {
        DeviceId = deviceId;
        Name = string.IsNullOrWhiteSpace(name) ? deviceId : name.Trim();
        Platform = platform;
        Status = TerminalStatus.Pending;
        RegisteredUtc = nowUtc;
        LastSeenUtc = nowUtc;
    }

    public string DeviceId { get; private set; }
    public string Name { get; private set; }
    public string? Platform { get; private set; }
    public TerminalStatus Status { get; private set; }
    public DateTime RegisteredUtc { get; private set; }
    public DateTime LastSeenUtc { get; private set; }
    public string? LastUser { get; private set; }

    /// <summary>Quién autorizó o desautorizó el equipo, y cuándo.</summary>
    public string? DecidedBy { get; private set; }
    public DateTime? DecidedUtc { get; private set; }

    /// <summary>Caja fija del equipo; null = se elige al abrir turno.</summary>
    public Guid? RegisterId { get; private set; }

    public bool OrderTaker { get; private set; }

    /// <summary>Quién decidió si es tomapedidos; null mientras lo pide el propio equipo.</summary>
    public string? OrderTakerDecidedBy { get; private set; }

    public bool CanWork => Status == TerminalStatus.Approved;

    public void Approve(string by, DateTime nowUtc) => Decide(TerminalStatus.Approved, by, nowUtc);

    public void Revoke(string by, DateTime nowUtc) => Decide(TerminalStatus.Revoked, by, nowUtc);

    private void Decide(TerminalStatus status, string by, DateTime nowUtc)
    {
        Status = status;
        DecidedBy = by;
        DecidedUtc = nowUtc;
    }

    public void Seen(string user, string? platform, DateTime nowUtc)
    {
        LastUser = user;
        if (!string.IsNullOrWhiteSpace(platform)) Platform = platform;
        LastSeenUtc = nowUtc;
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("terminal.name_required", "El equipo necesita un nombre.");
        Name = name.Trim();
    }

    public void AssignRegister(Guid? registerId) => RegisterId = registerId;

    /// <summary>Lo que pide el equipo al ingresar vale solo mientras nadie lo haya decidido.</summary>
    public void RequestOrderTaker(bool orderTaker)
    {
        if (OrderTakerDecidedBy is null) OrderTaker = orderTaker;
    }

    public void SetOrderTaker(bool orderTaker, string by)
    {
        OrderTaker = orderTaker;
        OrderTakerDecidedBy = by;
    }
}
