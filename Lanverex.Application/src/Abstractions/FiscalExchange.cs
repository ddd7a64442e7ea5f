using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Modules;

namespace Lanverex.Application.Abstractions;

// Las totales, el rango y la clave ya no están atados a la factura: viven en
// el FiscalRequest y cada vez son de ESTA solicitud. Lo que sí sigue atado a
// la factura es lo que identifica a un documento ya emitido: un ajuste (NC,
// ND) lleva el suyo para decir a cuál corrige, y lo demás viaja en la bitácora.
public sealed record FiscalTotals(decimal Gross, decimal Discount, decimal Base,
    decimal Tax, decimal Total, decimal Tip = 0m, decimal LiquorTax = 0m);

// ResolutionNumber es el número de la RESOLUCIÓN (p.ej. "18764012345678");
// TechnicalKey es su clave técnica.
public sealed record FiscalRange(string ResolutionNumber, DateOnly ResolutionDate,
    string Prefix, long From, long To, DateOnly ValidFrom, DateOnly ValidTo, string TechnicalKey);

/// <summary>
/// Identifies the already issued document that an adjustment corrects, with the reference its
/// provider gave it.
/// </summary>
public sealed record FiscalReference(
    ElectronicDocumentKind Kind, string Number, string Cufe,
    DateTime IssuedLocal, string Reason, int CorrectionCode, string? ProviderReference = null);

// Una transacción al proveedor, tal como viajó: qué se le pidió, cómo pidió
// ser atendido, y qué respondió. En un buzón es el SOAP resuelto; en un
// proveedor con API es la llamada, su ruta y su respuesta. Nada se recorta:
// la bitácora tiene que bastar para saber QUÉ se envió. Las credenciales no:
// los helpers saben redactarlas antes de forjar el texto.
public sealed record FiscalExchange(string Method, string Request, string Response);

// Usa AsyncLocal y no una propiedad simple: cada flujo asíncrono lleva su
// propia bitácora entre Begin y End. Fuera de ese tramo, Record no guarda nada.
public static class FiscalExchanges
{
    /// <summary>
    /// Values set inside an awaited async method do not flow back to its caller, so the caller must
    /// keep the list that Begin returns.
    /// </summary>
    private static readonly AsyncLocal<List<FiscalExchange>?> Current = new();

    /// <summary>
    /// Begin replaces any list already open in this flow, so a nested Begin stops the outer list
    /// from receiving further records.
    /// </summary>
    public static List<FiscalExchange> Begin() => Current.Value = new();
    /// <summary>
    /// End only empties the slot; a list obtained from Begin stays readable afterwards.
    /// </summary>
    public static void End() => Current.Value = null;
    public static void Record(string method, string request, string response)
        => Current.Value?.Add(new FiscalExchange(method, request, response));
}

public interface IModuleGate
{
    IReadOnlyCollection<ModuleKind> Enabled { get; }
    bool IsEnabled(ModuleKind module);

    // Los puestos que caben en el plan de hoy. Null, sentido ilimitado, cuando
    // no hay plan que limite.
    int? AllowedSites => null;
}

public interface IUnitOfWork
{
    Task SaveChangesAsync(CancellationToken ct = default);

    // Descarta lo rastreado por el contexto sin tocar la BD. Quien reintenta una
    // operación tras una colisión de concurrencia lo usa para no repetir el
    // mismo conflicto sobre estado viejo del tracker sin refrescarlo.
    void ForgetTracked() { }
}
