using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Una venta hecha sin conexión que no pudo entrar al libro: queda retenida con
/// el motivo y los intentos hasta que entra o alguien la resuelve.
/// </summary>
public class OfflineHeldSale : Entity
{
    private OfflineHeldSale()
    {
        SaleJson = Cashier = Number = Reason = string.Empty;
    }

    public OfflineHeldSale(Guid offlineSourceId, Guid registerId, string number, DateTime issuedUtc,
        string cashier, decimal total, string saleJson, string reason, Guid? uploadedById, DateTime nowUtc)
    {
        OfflineSourceId = offlineSourceId;
        RegisterId = registerId;
        Number = number;
        IssuedUtc = issuedUtc;
        Cashier = cashier;
        Total = total;
        SaleJson = saleJson;
        Reason = reason;
        UploadedById = uploadedById;
        // Creating a row means one attempt has already failed, so Attempts starts at 1 and both
        // timestamps match.
        FirstUtc = LastUtc = nowUtc;
        Attempts = 1;
        Status = OfflineHeldStatus.Pending;
    }

    /// <summary>
    /// Venta hecha sin conexión con diferencias que se ingresó con ajustes: queda
    /// en revisión con las diferencias y la forma en que se ingresó.
    /// </summary>
    public static OfflineHeldSale WithDifferences(Guid offlineSourceId, Guid registerId, string number,
        DateTime issuedUtc, string cashier, decimal total, string saleJson, string differences,
        string enteredAs, Guid? uploadedById, DateTime nowUtc)
    {
        // The differences are passed as the initial reason, and EnteredWithDifferences then moves
        // the row to Review.
        var held = new OfflineHeldSale(offlineSourceId, registerId, number, issuedUtc, cashier, total,
            saleJson, differences, uploadedById, nowUtc);
        held.EnteredWithDifferences(differences, enteredAs, nowUtc);
        return held;
    }

    /// <summary>
    /// Registra el ingreso con ajustes sobre una fila ya existente. Vuelve a Review
    /// con la decisión más reciente.
    /// </summary>
    public void EnteredWithDifferences(string differences, string enteredAs, DateTime nowUtc)
    {
        // This neither counts an attempt nor checks the current status. It overwrites Reason and
        // Resolution, so only the latest decision is kept.
        Status = OfflineHeldStatus.Review;
        Reason = differences;
        Resolution = enteredAs;
        LastUtc = nowUtc;
    }

    /// <summary>Datos de la venta copiados tal como vinieron.</summary>
    public Guid OfflineSourceId { get; private set; }
    public Guid RegisterId { get; private set; }
    public string Number { get; private set; }
    public DateTime IssuedUtc { get; private set; }
    public string Cashier { get; private set; }
    public decimal Total { get; private set; }

    /// <summary>La venta serializada, tal cual llegó.</summary>
    public string SaleJson { get; private set; }

    /// <summary>Por qué no ha entrado o quedó en revisión.</summary>
    public string Reason { get; private set; }
    public Guid? UploadedById { get; private set; }
    public DateTime FirstUtc { get; private set; }
    public DateTime LastUtc { get; private set; }
    public int Attempts { get; private set; }
    public OfflineHeldStatus Status { get; private set; }

    /// <summary>Quién tomó la decisión; puede ser nulo.</summary>
    public Guid? ResolvedById { get; private set; }
    public string? ResolvedByName { get; private set; }
    public DateTime? ResolvedUtc { get; private set; }
    public string? Resolution { get; private set; }

    public void Resolve(Guid? userId, string userName, string resolution, DateTime nowUtc)
    {
        // Pending and Review rows can both be resolved; a second Resolve throws.
        if (Status == OfflineHeldStatus.Resolved) throw new DomainException("offline.held_resolved", "Esta venta ya está resuelta.");
        Status = OfflineHeldStatus.Resolved;
        ResolvedById = userId;
        ResolvedByName = userName;
        ResolvedUtc = nowUtc;
        // This replaces any Resolution written by EnteredWithDifferences.
        Resolution = resolution;
    }

    public void Failed(string reason, DateTime nowUtc)
    {
        // Failed only updates Reason, LastUtc and Attempts. Status does not change, so a row in
        // Review or Resolved keeps its status.
        Reason = reason;
        LastUtc = nowUtc;
        Attempts++;
    }
}
