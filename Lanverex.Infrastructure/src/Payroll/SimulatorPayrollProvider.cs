/*
 * Simulates an electronic payroll provider: nothing is transmitted, and each result is computed
 * locally from the document data. SubmitAsync either rejects one fixed worker document number or
 * accepts the document with a CUNE from Cune, a QR URL from QrUrl and the number prefixed with
 * SIM-. GetStatusAsync repeats that same computation. DownloadXmlAsync writes an unsigned XML
 * marked simulacion="true" that embeds the same Cune value, so the file matches the submission as
 * long as the document data is unchanged.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Payroll;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;

namespace Lanverex.Infrastructure.Payroll;

/// <summary>
/// Nómina electrónica simulada: la numeración y el CUNE se calculan con las reglas reales de la DIAN
/// (SHA-384, RFC 3339 con <b>hora local</b> y offset colombiano); nada se transmite. El XML es un
/// documento de auditoría sin firma, etiquetado así de forma explícita.
/// </summary>
public sealed class SimulatorPayrollProvider : IPayrollProvider
{
    public FiscalProvider Kind => FiscalProvider.Simulator;

    public Task<FiscalResult> SubmitAsync(PayrollDocumentData d, FiscalCredentials credentials, CancellationToken ct)
    {
        // Marca determinista para probar la respuesta de rechazo sin depender del azar.
        if (d.Worker.DocumentNumber == "1111111111")
            return Task.FromResult(new FiscalResult(FiscalOutcome.Rejected, null, null, null,
                new[] { "NIE026: el documento del trabajador no es válido (simulación)." },
                null));

        var cune = Cune(d);
        // Accepted results carry the CUNE, a QR URL whose host depends on the environment, and the
        // document number prefixed with SIM-.
        return Task.FromResult(new FiscalResult(FiscalOutcome.Accepted, cune, QrUrl(cune, d.Environment),
            "SIM-" + d.Number, null, "Nómina aceptada (simulación: no se transmitió a la DIAN)."));
    }

    public Task<FiscalResult> GetStatusAsync(PayrollDocumentData d, FiscalCredentials credentials, CancellationToken ct)
        => SubmitAsync(d, credentials, ct);

    public Task<byte[]> DownloadXmlAsync(PayrollDocumentData d, FiscalCredentials credentials, CancellationToken ct)
    {
        // Uses two decimals with the invariant culture, so the decimal separator is a period
        // whatever the server culture.
        string N(decimal m) => m.ToString("0.00", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The root element is chosen by Kind: Individual gives NominaIndividual, and any other
        // kind gives the adjustment name. The closing tag repeats the same test.
        sb.AppendLine($"<{(d.Kind == PayrollDocumentKind.Individual ? "NominaIndividual" : "NominaIndividualDeAjuste")} simulacion=\"true\">");
        sb.AppendLine($"  <NumeroSecuenciaXML Prefijo=\"{Escape(d.Prefix)}\" Consecutivo=\"{d.Consecutive}\" Numero=\"{Escape(d.Number)}\"/>");
        sb.AppendLine($"  <Periodo FechaIngreso=\"{d.HireDate:yyyy-MM-dd}\" FechaLiquidacionInicio=\"{d.PeriodFrom:yyyy-MM-dd}\" FechaLiquidacionFin=\"{d.PeriodTo:yyyy-MM-dd}\"/>");
        sb.AppendLine($"  <Empleador NIT=\"{d.Employer.Nit}\" DV=\"{d.Employer.CheckDigit}\" RazonSocial=\"{Escape(d.Employer.Name)}\"/>");
        sb.AppendLine($"  <Trabajador NumeroDocumento=\"{Escape(d.Worker.DocumentNumber)}\" PrimerApellido=\"{Escape(d.Worker.LastName)}\" PrimerNombre=\"{Escape(d.Worker.FirstName)}\" Sueldo=\"{N(d.Worker.Salary)}\"/>");
        sb.AppendLine("  <Devengados>");
        foreach (var e in d.Earnings)
            sb.AppendLine($"    <Concepto Codigo=\"{(int)e.Concept}\" Nombre=\"{Escape(PayrollConcepts.Label(e.Concept))}\" Cantidad=\"{N(e.Quantity)}\" Valor=\"{N(e.Amount)}\"/>");
        sb.AppendLine("  </Devengados>");
        sb.AppendLine("  <Deducciones>");
        foreach (var i in d.Deductions)
            sb.AppendLine($"    <Concepto Codigo=\"{(int)i.Concept}\" Nombre=\"{Escape(PayrollConcepts.Label(i.Concept))}\" Valor=\"{N(i.Amount)}\"/>");
        sb.AppendLine("  </Deducciones>");
        sb.AppendLine($"  <DevengadosTotal>{N(d.TotalEarnings)}</DevengadosTotal><DeduccionesTotal>{N(d.TotalDeductions)}</DeduccionesTotal><ComprobanteTotal>{N(d.Net)}</ComprobanteTotal>");
        // Recomputed rather than stored, so it equals the submitted CUNE only if the number, issue
        // time, totals and ids have not changed.
        sb.AppendLine($"  <CUNE>{Cune(d)}</CUNE>");
        sb.AppendLine($"</{(d.Kind == PayrollDocumentKind.Individual ? "NominaIndividual" : "NominaIndividualDeAjuste")}>");
        return Task.FromResult(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>CUNE: SHA-384 sobre la concatenación estándar DIAN para software de nómina.</summary>
    public static string Cune(PayrollDocumentData d)
    {
        static string N(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        // Fields are concatenated in a fixed order with no separators, so changing any value, its
        // format or the order changes the hash. The date and time come from IssuedLocal, with a
        // fixed -05:00 suffix written after the time rather than an offset converted from the
        // value.
        var input = string.Concat(
            d.Number,
            d.IssuedLocal.ToString("yyyy-MM-dd"),
            d.IssuedLocal.ToString("HH:mm:ss-05:00"),
            N(d.TotalEarnings), N(d.TotalDeductions), N(d.Net),
            d.Employer.Nit, d.Worker.DocumentNumber,
            ((int)d.Kind).ToString(CultureInfo.InvariantCulture),
            "simulador",                                    // pin de software (simulado)
            ((int)d.Environment).ToString(CultureInfo.InvariantCulture));
        // SHA-384 yields 48 bytes, so the CUNE is 96 lowercase hex characters.
        return Convert.ToHexStringLower(SHA384.HashData(Encoding.UTF8.GetBytes(input)));
    }

    /// <summary>URL del QR de validación previa. Convención de nómina electrónica DIAN:
    /// solo cambia el host según el ambiente.</summary>
    public static string QrUrl(string cune, FiscalEnvironment environment)
        => environment == FiscalEnvironment.Production
            ? "https://catalogo-vpfe.dian.gov.co/document/searchqr?documentkey=" + cune
            : "https://catalogo-vpfe-hab.dian.gov.co/document/searchqr?documentkey=" + cune;

    /// <summary>
    /// Ampersands are replaced first. Doing that step later would turn the &amp;lt; and &amp;quot;
    /// just inserted into &amp;amp;lt; and &amp;amp;quot;.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;");
}
