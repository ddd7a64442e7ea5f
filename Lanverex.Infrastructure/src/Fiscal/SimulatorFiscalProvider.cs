/*
 * Plays the role of a fiscal provider without any network. Submissions are answered locally, the
 * CUFE is computed from the document's own fields, and each submission is recorded through
 * FiscalExchanges. Because Cufe is deterministic, SubmitAsync, GetStatusAsync and DownloadXmlAsync
 * give the same key for the same data. The public static Cufe and QrUrl build that key and its
 * lookup link. Resolutions, party lookups and the connection test return fixed or fabricated data.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Infrastructure.Fiscal;

/// <summary>
/// Offline simulator. It accepts any document as valid and creates a deterministic
/// CUFE over the same chain of fields the DIAN uses, so the flow can be evaluated
/// without a certificate or internet connection.
/// </summary>
public sealed class SimulatorFiscalProvider : IFiscalProvider
{
    /// <summary>
    /// Test document: a customer with this document is rejected with FAD06, so that the
    /// rejection branch can also be evaluated.
    /// </summary>
    public const string RejectingDocument = "1111111111";

    public FiscalProvider Kind => FiscalProvider.Simulator;

    public Task<FiscalResult> SubmitAsync(
        FiscalDocumentData d, FiscalCredentials credentials, CancellationToken ct)
    {
        FiscalResult result;

        // The comparison is exact, with no stripping of dots or dashes, so only a document stored
        // exactly as RejectingDocument takes the rejection branch.
        if (d.Customer.Document == RejectingDocument)
        {
            // The three nulls leave the CUFE, the QR link and the provider reference empty, and
            // the two strings form the error list.
            result = new FiscalResult(
                FiscalOutcome.Rejected, null, null, null,
                ["FAD06: el documento del adquirente no existe en el RUT (simulación).",
                 "Corrija el documento del cliente y reenvíe."],
                null);
        }
        else
        {
            var cufe = Cufe(d);
            // The provider reference is the document number with a SIM- prefix, so FE100 becomes
            // SIM-FE100. There is no error list, only an informational message.
            result = new FiscalResult(
                FiscalOutcome.Accepted,
                cufe,
                QrUrl(cufe, d.Environment),
                "SIM-" + d.Number,
                null,
                "Documento aceptado (simulación: no se transmitió a la DIAN).");
        }

        // Record both the document and the response, so that what was sent and
        // answered can be inspected.
        FiscalExchanges.Record(
            "simulador",
            JsonSerializer.Serialize(d),
            JsonSerializer.Serialize(result));

        // Nothing here awaits, so the result comes back as an already completed task.
        return Task.FromResult(result);
    }

    /// <summary>
    /// Running the submission again returns the same outcome and CUFE for unchanged data, and
    /// records one more exchange.
    /// </summary>
    public Task<FiscalResult> GetStatusAsync(FiscalDocumentData d, FiscalCredentials credentials, CancellationToken ct)
        => SubmitAsync(d, credentials, ct);

    public Task<byte[]> DownloadXmlAsync(FiscalDocumentData d, FiscalCredentials credentials, CancellationToken ct)
    {
        // The CUFE is recomputed rather than stored, so it matches the one SubmitAsync returned as
        // long as the data is unchanged. The total uses the invariant culture, so it is written
        // with a dot.
        var xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <!-- Documento simulado: no tiene validez fiscal -->
            <Documento tipo="{(int)d.Kind}" numero="{d.Number}" fecha="{d.IssuedLocal:yyyy-MM-ddTHH:mm:ss}" cufe="{Cufe(d)}">
              <Emisor nit="{d.Issuer.Nit}-{d.Issuer.CheckDigit}">{Escape(d.Issuer.Name)}</Emisor>
              <Adquirente documento="{d.Customer.Document}">{Escape(d.Customer.Name)}</Adquirente>
              <Total>{d.Totals.Total.ToString(CultureInfo.InvariantCulture)}</Total>
            </Documento>
            """;

        return Task.FromResult(Encoding.UTF8.GetBytes(xml));
    }

    public Task<FiscalResult> TestConnectionAsync(FiscalCredentials credentials, CancellationToken ct)
        => Task.FromResult(new FiscalResult(
            FiscalOutcome.Accepted, null, null, null, null,
            "Simulador listo: los documentos se aceptan sin transmitirse a la DIAN."));

    /// <summary>
    /// The SETP range, 990 000 000 to 995 000 000, covers every number
    /// TaxxaDemoFiscalProvider.TestSetNumber produces: TestSetFrom plus a remainder below
    /// TestSetSize, the highest being 994 999 999.
    /// </summary>
    public Task<IReadOnlyList<FiscalResolution>> GetResolutionsAsync(FiscalCredentials credentials, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<FiscalResolution>>(
        [
            new FiscalResolution("EPOS", "18760000001", new DateOnly(2019, 1, 19), new DateOnly(2030, 1, 19),
                1, 1_000, 1, null),
            new FiscalResolution("SETP", "18760000001", new DateOnly(2019, 1, 19), new DateOnly(2030, 1, 19),
                990_000_000, 995_000_000, 990_000_000, "fc8eac422eba16e22ffd8c6f94b3f40a6e38162c"),
        ]);

    public Task<FiscalPartyInfo?> LookupPartyAsync(int docType, string document, FiscalCredentials credentials, CancellationToken ct)
    {
        // Only ASCII letters and digits survive. So "111.111.111-1" reduces to RejectingDocument
        // and, like an empty result, yields null.
        var digits = new string(document.Where(char.IsAsciiLetterOrDigit).ToArray());
        if (digits.Length == 0 || digits == RejectingDocument)
            return Task.FromResult<FiscalPartyInfo?>(null);

        // Type 31 is the only one treated as a company, and it switches the name,
        // responsibilities, regime and IsCompany together.
        var company = docType == 31;
        return Task.FromResult<FiscalPartyInfo?>(new FiscalPartyInfo(
            Name: company ? $"EMPRESA DE PRUEBA {digits} S.A.S." : $"CLIENTE DE PRUEBA {digits}",
            Email: $"cliente{digits}@correo.test",
            Phone: null,
            Address: "CALLE 10 # 20-30",
            DepartmentCode: "11",
            TownCode: "11001",
            Responsibilities: company ? "O-15" : "R-99-PN",
            Regime: company ? "48" : "49",
            IsCompany: company));
    }

    /// <summary>
    /// CUFE (SHA-384) over the same string the real algorithm uses:
    /// number, date + time, totals by tax, issuer, acquirer, resolution key and
    /// environment, in that exact order.
    /// </summary>
    public static string Cufe(FiscalDocumentData d)
    {
        // Amounts are written with two decimals and a dot whatever the culture, so 1234.5 becomes
        // 1234.50.
        string N(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        // Sums every tax line carrying that code; when no line has it the sum is 0, written 0.00.
        decimal TaxOf(string code) => d.Taxes.Where(t => t.TaxCode == code).Sum(t => t.Amount);

        // Each tax total is preceded by its code, and code 03 always carries 0.00. Changing any
        // piece or its order changes every CUFE produced.
        var cadena =
            d.Number +
            d.IssuedLocal.ToString("yyyy-MM-dd") +
            d.IssuedLocal.ToString("HH:mm:ss-05:00") +
            N(d.Totals.Base) +
            "01" + N(TaxOf("01")) +
            "04" + N(TaxOf("04")) +
            "03" + N(0m) +
            N(d.Totals.Total) +
            d.Issuer.Nit +
            d.Customer.Document +
            (d.Range.TechnicalKey ?? "simulador") +
            ((int)d.Environment).ToString(CultureInfo.InvariantCulture);

        // SHA-384 yields 48 bytes, so the CUFE is 96 lowercase hex characters.
        return Convert.ToHexStringLower(SHA384.HashData(Encoding.UTF8.GetBytes(cadena)));
    }

    public static string QrUrl(string cufe, FiscalEnvironment environment)
    {
        // Only Production uses the first host; every other environment goes to the second.
        var host = environment == FiscalEnvironment.Production ? "catalogo-vpfe" : "catalogo-vpfe-hab";
        return $"https://{host}.dian.gov.co/document/searchqr?documentkey={cufe}";
    }

    /// <summary>
    /// The ampersand is replaced first; in the reverse order, the &amp; of each new &amp;lt; would
    /// turn into &amp;amp;lt;.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;");
}
