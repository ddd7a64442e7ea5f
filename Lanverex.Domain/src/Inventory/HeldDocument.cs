using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Una venta o una compra puestas en espera — el botón F2 de POSS.
///
/// Se guarda el documento COMPLETO del lado del cliente y aquí queda serializado
/// tal cual está, para recuperarlo íntegro. Guardar «las líneas y ya» obliga a
/// reescribir los campos del servidor y le hace perder al cliente por lo menos
/// la base de exenta, los redondeos, el detalle de los gastos y el medio de pago.
/// </summary>
public class HeldDocument : Entity
{
    private HeldDocument() { Title = Payload = string.Empty; }

    /// <summary>0 = venta,  1 = compra.</summary>
    public int Kind { get; private set; }

    /// <summary>Con qué se identifica en la lista: «Venta 5» o «María García».</summary>
    public string Title { get; private set; }

    /// <summary>Una línea con un resumen: «3 productos · $14.000».</summary>
    public string? Summary { get; private set; }

    public decimal Total { get; private set; }
    public int Lines { get; private set; }

    /// <summary>El documento completo, serializado.</summary>
    public string Payload { get; private set; }

    public Guid UserId { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateTime UpdatedUtc { get; private set; }

    /// <summary>
    /// Title and Payload start empty; only Update fills them, so a new record holds nothing to
    /// restore until its first save.
    /// </summary>
    public HeldDocument(int kind, Guid userId, DateTime nowUtc)
    {
        Title = Payload = string.Empty;
        Kind = kind;
        UserId = userId;
        CreatedUtc = UpdatedUtc = nowUtc;
    }

    public void Update(string? title, string? summary, decimal total, int lines, string payload,
        Guid userId, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new DomainException("held.empty", "No hay nada que guardar.");

        // The limit counts characters, not bytes: 2,000,000 passes, 2,000,001 is rejected.
        if (payload.Length > 2_000_000)
            throw new DomainException("held.too_large",
                "El documento es demasiado grande para dejarlo en espera.");

        // Trimmed, then cut to 150 characters; null or blank becomes "Sin título". The summary
        // follows the same rule at 300 characters but becomes null instead.
        Title = string.IsNullOrWhiteSpace(title) ? "Sin título" : title.Trim()[..Math.Min(title.Trim().Length, 150)];
        Summary = string.IsNullOrWhiteSpace(summary) ? null : summary.Trim()[..Math.Min(summary.Trim().Length, 300)];
        Total = total;
        Lines = lines;
        Payload = payload;
        // Replaced on every save, so UserId names whoever saved last while CreatedUtc keeps the
        // first time.
        UserId = userId;
        UpdatedUtc = nowUtc;
    }
}
