using Lanverex.Contracts;
namespace Lanverex.Application.Retail;

/// <summary>
/// One quantity withheld in the certificate — the supplier's retention
/// concept, rate and quantity, the base it falls on and the amount withheld.
/// </summary>
public sealed record RetentionCertificateLine(
    string Concept, decimal RatePercent, decimal Payment, decimal Base, decimal Amount);

/// <summary>
/// Everything a certificate needs. Built by the caller from the retentions of
/// one period and one agent and the business's data.
/// </summary>
public sealed record RetentionCertificateData(
    RetentionType Kind,
    string Title,
    string Period,
    string City,
    DateOnly IssuedOn,
    // Agent — the one withholding.
    string Agent,
    string AgentTaxId,
    string AgentAddress,
    bool AgentIsCompany,
    // Subject — the supplier withheld from.
    string Supplier,
    string SupplierTaxId,
    IReadOnlyList<RetentionCertificateLine> Lines,
    // Withholding reversed in the period.
    decimal Reversed,
    // Optional logo image.
    byte[]? Logo = null)
{
    /// <summary>
    /// What was withheld. SUMMED FROM THE LINES — so the page and the note
    /// cannot say different things.
    /// </summary>
    public decimal Withheld => Lines.Sum(l => l.Amount);

    /// <summary>Net — withheld less the reversed.</summary>
    public decimal Net => Withheld - Reversed;
}
