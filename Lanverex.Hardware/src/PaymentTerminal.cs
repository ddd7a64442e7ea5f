/*
 * Answers card-terminal requests from the current peripheral settings, which are read again on
 * each call, so a mode change applies at once. With mode None every call fails with a message
 * sending the cashier to the physical terminal. Any other mode simulates charges, voids and batch
 * closes after short delays, and declines charges whose whole part ends in 13.
 */
using System.Globalization;
using System.Security.Cryptography;
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>
/// Card terminal integration. The only implementations are the "not integrated" answer and a simulator
/// (a fixed decline rule fabricates the declined-card path).
/// </summary>
public sealed class PaymentTerminal : IPaymentTerminal
{
    private readonly IPeripheralSettingsStore _settings;
    public PaymentTerminal(IPeripheralSettingsStore settings) => _settings = settings;

    public bool IsIntegrated => _settings.Current.PaymentTerminal != PaymentTerminalMode.None;

    public string Name => _settings.Current.PaymentTerminal switch
    {
        PaymentTerminalMode.Simulated => "Datáfono simulado",
        _ => "Datáfono no integrado",
    };

    public async Task<CardChargeResult> ChargeAsync(decimal amount, string reference, CancellationToken ct = default)
    {
        if (!IsIntegrated) return new CardChargeResult(false, null, null, null, null, "El datáfono no está integrado: digite la aprobación.");
        // The approval code is six random decimal digits, not a UUID.
        if (amount <= 0) return new CardChargeResult(false, null, null, null, null, "El valor debe ser mayor que cero.");
        await Task.Delay(1500, ct); // a terminal talks for a while
        // Only the integer part counts: 25013.99 truncates to 25013, and 25013 % 100 is 13, so the
        // charge is declined with the fixed card ending 0013.
        if (decimal.Truncate(amount) % 100 == 13) return new CardChargeResult(false, null, "VISA", "0013", null, "Transacción rechazada por el banco (fondos insuficientes).");
        var approval = RandomNumberGenerator.GetInt32(100_000, 999_999).ToString(CultureInfo.InvariantCulture);
        // The transaction id is "SIM-" plus the first 12 hex digits of a new GUID, 16 characters
        // in all.
        return new CardChargeResult(true, approval, "VISA", "4242", $"SIM-{Guid.NewGuid():N}"[..16], $"Aprobada {approval}.");
    }

    public async Task<CardChargeResult> VoidAsync(string transactionId, decimal amount, CancellationToken ct = default)
    {
        if (!IsIntegrated) return new CardChargeResult(false, null, null, null, null, "El datáfono no está integrado.");
        await Task.Delay(800, ct);
        // No lookup is made: any id is reported as voided and echoed back.
        return new CardChargeResult(true, null, null, null, transactionId, "Transacción anulada en el datáfono.");
    }

    public Task<DeviceResult> CloseBatchAsync(CancellationToken ct = default)
        => Task.FromResult(IsIntegrated
            ? new DeviceResult(true, "Cierre de lote simulado.")
            : new DeviceResult(false, "El datáfono no está integrado: haga el cierre en el equipo."));
}
