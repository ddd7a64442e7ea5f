/*
 * Wraps TaxxaPayrollProvider so that submission and status calls always go to the test environment
 * with the configured demo credentials, ignoring the credentials the caller passes. XML download
 * returns null without calling Taxxa.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Payroll;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Infrastructure.Payroll;

/// <summary>Sandbox view of the real Taxxa provider: same client, demo credentials, test environment.</summary>
public sealed class TaxxaDemoPayrollProvider(TaxxaPayrollProvider taxxa, TaxxaDemoOptions demo) : IPayrollProvider
{
    public FiscalProvider Kind => FiscalProvider.Taxxa;

    /// <summary>
    /// Built fresh from the demo options on every call.
    /// </summary>
    private FiscalCredentials Demo() => new(FiscalEnvironment.Test,
        demo.Username, demo.Password, demo.Domain, null);

    /// <summary>
    /// The with expression makes a copy, so the caller's document keeps its own environment.
    /// </summary>
    private static PayrollDocumentData Test(PayrollDocumentData d) => d with { Environment = FiscalEnvironment.Test };

    public Task<FiscalResult> SubmitAsync(PayrollDocumentData d, FiscalCredentials c, CancellationToken ct) =>
        taxxa.SubmitAsync(Test(d), Demo(), ct);

    public Task<FiscalResult> GetStatusAsync(PayrollDocumentData d, FiscalCredentials c, CancellationToken ct) =>
        taxxa.GetStatusAsync(Test(d), Demo(), ct);

    /// <summary>
    /// Always completes with null, whatever the input.
    /// </summary>
    public Task<byte[]?> DownloadXmlAsync(PayrollDocumentData d, FiscalCredentials c, CancellationToken ct) =>
        Task.FromResult<byte[]?>(null);
}
