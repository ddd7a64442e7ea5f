using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Infrastructure.Fiscal;

/// <summary>
/// The Taxxa demo as a fiscal provider of its own: selecting it in the configuration is
/// enough to send real test documents to Taxxa, with no certificate or production NIT.
/// </summary>
/// <remarks>
/// What it changes compared to the real Taxxa traffic:
/// <list type="bullet">
///   <item><description>Issuer NIT <c>901402281</c> and, for invoices, the test-set number range
///     (<c>SETP</c>, from 990 000 000).</description></item>
///   <item><description>Credentials of the demo account, always in the test environment,
///     whatever the configuration says.</description></item>
/// </list>
///
/// The demo account is shared, so a test-set number may already be taken (Taxxa Regla 90).
/// When an invoice is rejected only for that reason, it is resent with another consecutive
/// derived deterministically from its number, issue date and attempt, up to
/// <see cref="MaxNumberTries"/> attempts, and the test-set number that got it through comes
/// back as its provider reference. Other kinds of document are not renumbered.
/// </remarks>
public sealed class TaxxaDemoFiscalProvider : IFiscalProvider
{
    private readonly TaxxaFiscalProvider _taxxa;
    private readonly TaxxaDemoOptions _demo;

    public const string DemoNit = "901402281";
    public const int DemoCheckDigit = 7;
    public const string TestSetPrefix = "SETP";
    public const long TestSetFrom = 990_000_000;
    /// <summary>
    /// Test-set consecutives fall from 990 000 000 to 994 999 999.
    /// </summary>
    public const long TestSetSize = 5_000_000;

    /// <summary>Taxxa Regla 90: the document had already been registered once.</summary>
    private const string AlreadyProcessed = "Regla: 90,";

    private const int MaxNumberTries = 3;

    /// <summary>
    /// The attempt whose test-set number the provider reference holds: the retry that got a
    /// renumbered invoice through, or 0 when it holds none of them.
    /// </summary>
    private static int Attempt(string number, DateTime issuedLocal, string? providerReference)
        => Enumerable.Range(0, MaxNumberTries).FirstOrDefault(a =>
            providerReference == TestSetPrefix + TestSetNumber(number, issuedLocal, a).ToString(CultureInfo.InvariantCulture));

    public TaxxaDemoFiscalProvider(TaxxaFiscalProvider taxxa, TaxxaDemoOptions demo)
    {
        _taxxa = taxxa;
        _demo = demo;
    }

    public FiscalProvider Kind => FiscalProvider.TaxxaDemo;

    /// <summary>
    /// The caller's credentials are always ignored in favour of the demo account in the demo
    /// environment.
    /// </summary>
    private FiscalCredentials Demo()
        => new(FiscalEnvironment.Test, _demo.Username, _demo.Password, _demo.Domain, null);

    /// <summary>
    /// The document as the demo sends it: test company and, when it carries a number, a
    /// range in the test set. Numbers and tags of other kinds of document don't have a
    /// test-set equivalent, so they travel with their own identification.
    /// </summary>
    internal static FiscalDocumentData Test(FiscalDocumentData d, int attempt = 0)
    {
        // Every kind of document gets the demo issuer and environment; only invoices are
        // renumbered below.
        var t = d with
        {
            Environment = FiscalEnvironment.Test,
            Issuer = d.Issuer with { Nit = DemoNit, CheckDigit = DemoCheckDigit },
        };

        if (d.Kind == ElectronicDocumentKind.Invoice)
        {
            // The attempt is part of the key, so each retry draws a different consecutive.
            var consecutive = TestSetNumber(d.Number, d.IssuedLocal, attempt);
            t = t with
            {
                Prefix = TestSetPrefix,
                Consecutive = consecutive,
                Number = TestSetPrefix + consecutive.ToString(CultureInfo.InvariantCulture),
            };
        }

        // A reference to an invoice points to its number in the test set too.
        if (d.Reference is { Kind: ElectronicDocumentKind.Invoice } r)
        {
            // A referenced invoice maps with the attempt that got it through: 0, the number its
            // first submission received, unless a retry took another.
            t = t with
            {
                Reference = r with
                {
                    Number = TestSetPrefix + TestSetNumber(r.Number, r.IssuedLocal, Attempt(r.Number, r.IssuedLocal, r.ProviderReference)).ToString(CultureInfo.InvariantCulture),
                },
            };
        }

        return t;
    }

    /// <summary>
    /// Deterministic consecutive from the document identity: the same document always
    /// retries with the same number, so nothing is duplicated while it stays pending.
    /// </summary>
    internal static long TestSetNumber(string number, DateTime issuedLocal, int attempt)
    {
        // The key includes seconds, so two documents with the same number but different issue
        // times get different consecutives.
        var key = $"{number}|{issuedLocal:yyyy-MM-ddTHH:mm:ss}|{attempt}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The modulo keeps the result inside the test set: 990 000 000 plus 0 to 4 999 999.
        return TestSetFrom + (long)(BitConverter.ToUInt64(hash, 0) % (ulong)TestSetSize);
    }

    public async Task<FiscalResult> SubmitAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct)
    {
        // The loop exits only through the return, after at most MaxNumberTries submissions
        // (attempts 0, 1 and 2).
        for (var attempt = 0; ; attempt++)
        {
            var result = await _taxxa.SubmitAsync(Test(document, attempt), Demo(), ct);
            if (attempt > 0 && result.Outcome is FiscalOutcome.Accepted or FiscalOutcome.Received)
                result = result with { ProviderReference = Test(document, attempt).Number };

            // A retry happens only for a rejected invoice whose errors are all Regla 90. No
            // errors, any other error or a mix returns at once.
            if (result.Outcome != FiscalOutcome.Rejected
                || result.Errors is not { Count: > 0 } errors
                || !errors.All(e => e.StartsWith(AlreadyProcessed, StringComparison.Ordinal))
                || document.Kind != ElectronicDocumentKind.Invoice
                || attempt + 1 >= MaxNumberTries)
                return result;
        }
    }

    /// <summary>
    /// Status and XML look up the test-set number the invoice was registered under. The status
    /// keeps the provider reference that holds it.
    /// </summary>
    public async Task<FiscalResult> GetStatusAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct)
    {
        var result = await _taxxa.GetStatusAsync(Test(document, Attempt(document.Number, document.IssuedLocal, document.ProviderReference)), Demo(), ct);
        return result with { ProviderReference = document.ProviderReference ?? result.ProviderReference };
    }

    public Task<byte[]> DownloadXmlAsync(FiscalDocumentData document, FiscalCredentials credentials, CancellationToken ct)
        => _taxxa.DownloadXmlAsync(Test(document, Attempt(document.Number, document.IssuedLocal, document.ProviderReference)), Demo(), ct);

    public Task<FiscalResult> TestConnectionAsync(FiscalCredentials credentials, CancellationToken ct)
        => _taxxa.TestConnectionAsync(Demo(), ct);

    public Task<IReadOnlyList<FiscalResolution>> GetResolutionsAsync(FiscalCredentials credentials, CancellationToken ct)
        => _taxxa.GetResolutionsAsync(Demo(), ct);

    public Task<FiscalPartyInfo?> LookupPartyAsync(int docType, string document, FiscalCredentials credentials, CancellationToken ct)
        => _taxxa.LookupPartyAsync(docType, document, Demo(), ct);
}
