namespace Lanverex.Contracts;

/// <summary>
/// Visor de cliente (poste de dos líneas).
/// </summary>
public interface ICustomerDisplay
{
    /// <summary>
    /// Hay poste configurado.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Manda las dos líneas al poste.
    /// </summary>
    Task ShowAsync(string line1, string line2, CancellationToken ct = default);
}
