using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Datáfono/POS bancario con integración directa. Contrato para que el driver
/// de un banco quede conectado cuando llegue la integración certificada.
/// </summary>
public interface IPaymentTerminal
{
    /// <summary>Driver real (banco) vs simulado. La UI usa esto para «Vender con datáfono»
    /// (integrado) frente al registro manual del método «Datáfono».</summary>
    bool IsIntegrated { get; }

    /// <summary>
    /// The choice between integrated and manual card flow goes by IsIntegrated. This contract gives
    /// Name no part in that choice.
    /// </summary>
    string Name { get; }

    /// <summary>«Vender con datáfono»: la caja manda el TOTAL; el banco cobra y el resultado
    /// llega con el número de autorización (<see cref="CardChargeResult"/>).</summary>
    Task<CardChargeResult> ChargeAsync(decimal amount, string reference, CancellationToken ct = default);

    /// <summary>Anulación con la <see cref="CardChargeResult.TransactionId"/> de la venta original.</summary>
    Task<CardChargeResult> VoidAsync(string transactionId, decimal amount, CancellationToken ct = default);

    /// <summary>Cierre de lote del banco.</summary>
    Task<DeviceResult> CloseBatchAsync(CancellationToken ct = default);
}
