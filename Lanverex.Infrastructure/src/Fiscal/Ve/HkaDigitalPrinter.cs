/*
 * Sends fiscal documents to a remote digital-printer emission service over HTTP and turns its
 * answers into DigitalPrintResult values. SubmitAsync and TestAsync both check the credentials
 * first. They then build a named HttpClient rooted at the configured endpoint, or at TestEndpoint
 * when none is set, and log in to get a bearer token. SubmitAsync then posts the JSON built by
 * Payload to "Emision" and classifies the reply with Interpret. Empty or unparsable reply bodies
 * count as null, and reply fields are looked up by name at any depth.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Infrastructure.Fiscal.Ve;

public sealed class HkaDigitalPrinter : IDigitalPrinterProvider
{
    /// <summary>
    /// Client asks the factory for the client registered under this name.
    /// </summary>
    public const string HttpClientName = "hka-digital";
    /// <summary>
    /// Base address whenever the credentials carry no endpoint; Problem refuses an empty endpoint
    /// in Production, so this root is reached only outside Production.
    /// </summary>
    public const string TestEndpoint = "https://demoemisionv2.thefactoryhka.com.ve/api/";

    private readonly IHttpClientFactory http;
    public HkaDigitalPrinter(IHttpClientFactory http) { this.http = http; }

    public DigitalPrinterProvider Kind => DigitalPrinterProvider.TheFactoryHka;

    public async Task<DigitalPrintResult> SubmitAsync(DigitalDocumentData d, DigitalPrinterCredentials credentials, CancellationToken ct)
    {
        // A missing setting returns before any client is created or request sent.
        if (Problem(credentials) is { } reason)
            return new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null, reason);

        try
        {
            using var client = Client(credentials);
            // The login must come first because its token goes into the Authorization header; a
            // failed login is returned as is and nothing is posted.
            var session = await LoginAsync(client, credentials, ct);
            if (session.Error is { } loginError) return loginError;

            using var request = new HttpRequestMessage(HttpMethod.Post, "Emision")
            {
                Content = JsonContent.Create(Payload(d, credentials.Series)),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            using var response = await client.SendAsync(request, ct);
            var status = response.StatusCode;
            // The body is read whatever the status, because Interpret takes its error details from
            // the body too.
            var body = await response.Content.ReadAsStringAsync(ct);
            return Interpret(status, body);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Reached only when the caller has not cancelled. An HttpClient timeout surfaces as
            // TaskCanceledException and becomes an Unreachable result, while a cancellation by the
            // caller propagates.
            return new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null,
                "No se pudo conectar con The Factory HKA: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the login is exercised, so Issued here means the service accepted the credentials; no
    /// document is sent.
    /// </summary>
    public async Task<DigitalPrintResult> TestAsync(DigitalPrinterCredentials credentials, CancellationToken ct)
    {
        // Missing settings come back as Rejected here, whereas SubmitAsync reports the same text
        // as Unreachable.
        if (Problem(credentials) is { } reason)
            return new DigitalPrintResult(DigitalOutcome.Rejected, null, null, null, null, reason);
        try
        {
            using var client = Client(credentials);
            var session = await LoginAsync(client, credentials, ct);
            return session.Error ?? new DigitalPrintResult(DigitalOutcome.Issued, null, null, null, null,
                "Conexión correcta con The Factory HKA.");
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null, "No se pudo conectar con The Factory HKA: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns a user-facing message, or null when nothing is missing. An empty endpoint is
    /// accepted outside Production because Client then falls back to TestEndpoint.
    /// </summary>
    private static string? Problem(DigitalPrinterCredentials c)
    {
        if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrWhiteSpace(c.Secret)) return "Falta el usuario o la clave de The Factory HKA en Configuración › Imprenta digital.";
        if (c.Environment == FiscalEnvironment.Production && string.IsNullOrWhiteSpace(c.Endpoint))
            return "Falta la dirección del servicio de producción que entregó The Factory HKA en Configuración › Imprenta digital.";
        return null;
    }
    private HttpClient Client(DigitalPrinterCredentials c)
    {
        var client = http.CreateClient(HttpClientName);
        // Requests are posted relative to the service root ("Emision", "Autenticacion"),
        // so the root must end with a slash.
        var root = string.IsNullOrWhiteSpace(c.Endpoint) ? TestEndpoint : c.Endpoint.Trim();
        // Under Uri resolution, a root ending in "/api" without the slash would make "Emision"
        // replace the "api" segment instead of being appended under it.
        client.BaseAddress = new Uri(root.EndsWith('/') ? root : root + "/");
        return client;
    }

    /// <summary>
    /// Success needs both a 2xx status and a non-blank "token" found anywhere in the reply. A 2xx
    /// without a token falls through to the credentials message. Every failure path yields an
    /// Unreachable result.
    /// </summary>
    private static async Task<Login> LoginAsync(HttpClient client, DigitalPrinterCredentials c, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync("Autenticacion", new { usuario = c.Username, clave = c.Secret }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var reply = Parse(body);
        var token = Find(reply, "token");
        if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(token)) return new Login(token, null);
        if ((int)response.StatusCode >= 500)
            return new Login(null, new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null,
                $"The Factory HKA no responde ({(int)response.StatusCode})."));
        return new Login(null, new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null,
            "The Factory HKA no aceptó el usuario o la clave: " + (Find(reply, "mensaje") ?? response.ReasonPhrase)
            + ". Revíselos en Configuración › Imprenta digital."));
    }

    /// <summary>
    /// LoginAsync sets exactly one of the two: Token on success, Error otherwise.
    /// </summary>
    private sealed record Login(string? Token, DigitalPrintResult? Error);

    /// <summary>Interprets an emission answer.</summary>
    public static DigitalPrintResult Interpret(HttpStatusCode status, string body)
    {
        // Checks run in order: Unreachable, then Issued, then Rejected for everything else. For
        // example, status 200 with codigo "200" and a numeroControl is Issued, while status 200
        // with codigo "400" is Rejected.
        var reply = Parse(body);
        var code = Find(reply, "codigo");
        var message = Find(reply, "mensaje");
        var control = Find(reply, "numeroControl");

        // A 5xx or 408 is Unreachable whatever the body says, so a body carrying a control number
        // still does not count as accepted.
        if ((int)status >= 500 || status == HttpStatusCode.RequestTimeout)
            return new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null,
                $"The Factory HKA no responde ({(int)status}). {message}".Trim());
        // Accepted only on an OK status with code 200 (or none) and a control number.
        if (status == HttpStatusCode.OK && (code == null || code == "200") && !string.IsNullOrWhiteSpace(control))
            return new DigitalPrintResult(DigitalOutcome.Issued, Find(reply, "numeroDocumento"), control,
                Find(reply, "urlConsulta") ?? Find(reply, "url"),
                Find(reply, "transaccionId") ?? Find(reply, "idDocumento"), message);

        // Collects the text items of every "validaciones" and "errores" array found under nested
        // objects, and joins them after the message with spaces, dropping blanks. With nothing to
        // show, the fallback names the code or the HTTP status, e.g. a bare 422 gives "código
        // 422".
        var rules = reply == null ? new List<string>() : Strings(reply, "validaciones").Concat(Strings(reply, "errores")).ToList();
        var detail = string.Join(" ", new[] { message }.Concat(rules).Where(t => !string.IsNullOrWhiteSpace(t)));
        return new DigitalPrintResult(DigitalOutcome.Rejected, null, null, null, null,
            detail is { Length: > 0 } ? detail : $"Rechazado por The Factory HKA (código {code ?? ((int)status).ToString(Inv)}).");
    }

    /// <summary>The JSON body sent for an issued document.</summary>
    public static JsonObject Payload(DigitalDocumentData d, string? series)
    {
        var doc = d.Document;
        // Only credit notes get document type "02"; every other kind is sent as "01".
        bool isCredit = doc.Kind == FiscalDocumentKind.CreditNote;
        var (idType, idNumber) = SplitId(doc.CustomerTaxId);

        var items = new JsonArray();
        // Line numbers are 1-based and also serve as the PLU code for a line without its own code.
        int number = 0;
        foreach (var line in doc.Lines)
        {
            number++;
            string tax = TaxCode(line.Tax);
            items.Add(new JsonObject
            {
                ["numeroLinea"] = number.ToString(Inv),
                ["codigoPLU"] = line.Code ?? number.ToString(Inv),
                ["indicadorBienoServicio"] = "1",
                ["descripcion"] = Cut(line.Description, 100),
                ["cantidad"] = Amount(line.Quantity, 3),
                ["unidadMedida"] = "UND",
                ["precioUnitario"] = Amount(line.UnitPrice),
                ["precioItem"] = Amount(line.LineBase),
                ["codigoImpuesto"] = tax,
                ["tasaIVA"] = Amount(line.TaxPercent),
                ["valorIVA"] = Amount(line.LineTax),
                ["valorTotalItem"] = Amount(line.LineBase + line.LineTax),
            });
        }

        var taxes = new JsonArray();
        // One entry per tax code and percent pair, so two lines in the same slot with different
        // percents produce separate entries.
        foreach (var group in doc.Lines.GroupBy(l => (Tax: TaxCode(l.Tax), l.TaxPercent)))
            taxes.Add(new JsonObject
            {
                ["codigoTotalImp"] = group.Key.Tax, ["alicuotaImp"] = Amount(group.Key.TaxPercent),
                ["baseImponibleImp"] = Amount(group.Sum(l => l.LineBase)),
                ["valorTotalImp"] = Amount(group.Sum(l => l.LineTax)),
            });

        // "forma" is the payment code zero-padded to two digits (1 becomes "01"). The currency is
        // the payment's own only when it is marked Foreign and has a currency; otherwise it is the
        // legal currency.
        var payments = new JsonArray();
        foreach (var pay in doc.Payments)
            payments.Add(new JsonObject
            {
                ["forma"] = pay.Code.ToString("D2", Inv),
                ["descripcion"] = Cut(pay.Name, 50),
                ["monto"] = Amount(pay.Amount),
                ["moneda"] = pay.Foreign && pay.Currency != null ? pay.Currency : d.LegalCurrency,
                ["montoMonedaExtranjera"] = pay.ForeignAmount == null ? null : Amount(pay.ForeignAmount.Value),
            });

        // Any slot other than Exempt counts as taxable here. The subtotal and tax-inclusive totals
        // are built from the line sums, while totalAPagar takes doc.Total directly.
        decimal taxable = doc.Lines.Where(l => l.Tax != FiscalTaxSlot.Exempt).Sum(l => l.LineBase);
        decimal exempt = doc.Lines.Where(l => l.Tax == FiscalTaxSlot.Exempt).Sum(l => l.LineBase);
        var returned = doc.Lines.Sum(l => l.LineTax);

        var document = new JsonObject
        {
            ["tipoDocumento"] = isCredit ? "02" : "01",
            ["numeroDocumento"] = new string(d.InternalNumber.Where(char.IsAsciiDigit).ToArray()),
            ["serie"] = series ?? "",
            ["fechaEmision"] = d.IssuedLocal.ToString("dd/MM/yyyy", Inv),
            ["horaEmision"] = d.IssuedLocal.ToString("hh:mm:ss tt", Inv).ToLowerInvariant(),
            ["tipoDeVenta"] = "1",
            ["moneda"] = d.LegalCurrency,
        };
        // The affected-invoice block is added only when a credit note has a Reference. It reuses
        // the current series, and montoFacturaAfectada carries this credit note's own total.
        if (isCredit && doc.Reference is { } reference)
        {
            // The invoice this credit note returns.
            document["serieFacturaAfectada"] = series ?? "";
            document["numeroFacturaAfectada"] = reference.Number;
            document["numeroControlFacturaAfectada"] = reference.ControlNumber;
            document["fechaFacturaAfectada"] = reference.Date.ToString("dd/MM/yyyy", Inv);
            document["montoFacturaAfectada"] = Amount(doc.Total);
            document["comentarioFacturaAfectada"] = "Devolución";
        }

        var totals = new JsonObject
        {
            ["nroItems"] = doc.Lines.Count.ToString(Inv),
            ["montoGravadoTotal"] = Amount(taxable),
            ["montoExentoTotal"] = Amount(exempt),
            ["subtotal"] = Amount(taxable + exempt),
            ["totalIVA"] = Amount(returned),
            ["montoTotalConIVA"] = Amount(taxable + exempt + returned),
            ["totalAPagar"] = Amount(doc.Total),
            ["totalIGTF"] = Amount(d.IgtfAmount),
            ["impuestosSubtotal"] = taxes,
            ["formasPago"] = payments,
        };

        var header = new JsonObject
        {
            ["identificacionDocumento"] = document,
            ["comprador"] = new JsonObject
            {
                ["tipoIdentificacion"] = idType,
                ["numeroIdentificacion"] = idNumber,
                ["razonSocial"] = Cut(doc.CustomerName, 150),
                ["direccion"] = Cut(doc.CustomerAddress ?? "", 250),
                ["pais"] = "VE",
            },
            ["totales"] = totals,
        };
        // Added only with a reference currency, a positive rate and a currency other than the
        // legal one; the positive check also keeps the division safe. For example, a total of
        // 3650.00 at rate 36.5 gives 100.00.
        if (d.ReferenceCurrency is { } foreign && d.OfficialRate is { } rate && rate > 0 && foreign != d.LegalCurrency)
            header["totalesOtraMoneda"] = new JsonObject
            {
                ["moneda"] = foreign, ["tipoCambio"] = Amount(rate, 4),
                ["totalAPagar"] = Amount(Math.Round(doc.Total / rate, 2, MidpointRounding.AwayFromZero)),
            };

        var extra = new JsonArray();
        // Null comments give an empty array, and each comment is cut to 100 characters.
        foreach (var line in doc.Comments ?? []) extra.Add(Cut(line, 100));

        return new JsonObject
        {
            ["documentoElectronico"] = new JsonObject { ["encabezado"] = header, ["detallesItems"] = items, ["infoAdicional"] = extra },
        };
    }

    /// <summary>Splits a tax id into its letter prefix and the rest; without a known prefix the type is V.</summary>
    public static (string Type, string Number) SplitId(string? raw)
    {
        // Upper-cases the id and keeps only ASCII letters and digits. "j-12345678-9" gives ("J",
        // "123456789"), "12345678" gives ("V", "12345678"), null gives ("V", ""), and "X12" gives
        // ("V", "X12") because X is not a listed prefix.
        var clean = new string((raw ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (clean.Length > 0 && "VEJPGC".Contains(clean[0])) return (clean[..1], clean[1..]);
        return ("V", clean);
    }

    /// <summary>
    /// Rate1, Rate2 and Rate3 map to G, R and A; every other slot, Exempt included, maps to E.
    /// </summary>
    private static string TaxCode(FiscalTaxSlot slot) => slot switch
    {
        FiscalTaxSlot.Rate1 => "G", FiscalTaxSlot.Rate2 => "R", FiscalTaxSlot.Rate3 => "A", _ => "E",
    };

    /// <summary>
    /// Rounds half away from zero before formatting with the invariant culture, so 2.345 becomes
    /// "2.35" with a dot separator. Quantities pass 3 decimals and exchange rates 4.
    /// </summary>
    private static string Amount(decimal value, int decimals = 2) => Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, Inv);

    /// <summary>
    /// Keeps the first max UTF-16 characters and returns shorter text unchanged.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    // ---- answers: fields are looked up by name at any depth --

    private static JsonNode? Parse(string body) { try { return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { return null; } }

    /// <summary>
    /// In an object, its own scalar fields are matched first, case-insensitively, so a top-level
    /// value wins over a nested one. After that the children are searched depth-first in order, so
    /// the first child holding a match wins regardless of depth. Fields holding objects, arrays or
    /// JSON null never match directly.
    /// </summary>
    private static string? Find(JsonNode? node, string name)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, value) in obj)
                    if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && value is JsonValue) return value.ToString();
                foreach (var (_, value) in obj) if (Find(value, name) is { } nested) return nested;
                return null;
            case JsonArray arr:
                foreach (var item in arr) if (Find(item, name) is { } nested) return nested;
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Lazily yields the text of each item in arrays stored under the name. Recursion continues
    /// only through objects, so a match inside an array of objects is not found.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node, string name)
    {
        if (node is JsonObject obj)
            foreach (var (key, value) in obj)
            {
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && value is JsonArray arr)
                {
                    foreach (var item in arr)
                        if (item?.ToString() is { Length: > 0 } text) yield return text;
                    // A matched array is not searched further for nested matches.
                    continue;
                }
                if (value != null) foreach (var text in Strings(value, name)) yield return text;
            }
    }

    /// <summary>
    /// Invariant culture keeps numbers and dates in the payload independent of the server's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
