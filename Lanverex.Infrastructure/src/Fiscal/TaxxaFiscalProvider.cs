/*
 * Sends fiscal documents to Taxxa's single JSON endpoint and turns its replies into FiscalResult
 * outcomes. Each remote operation goes through CallAsync. It gets a per-credential token from
 * TokenAsync, which is cached in the shared tokens dictionary, wraps the method and parameters in
 * an sToken/jApi envelope, posts it through PostAsync and records a masked copy with
 * FiscalExchanges. BuildDocument and its helpers Seller, Buyer, Items, LiquorTax and Pairs turn
 * FiscalDocumentData into Taxxa's jDocument, using objects with numbered keys where a list is
 * needed. SubmitAsync and GetStatusCoreAsync call each other: a duplicate on submit falls back to
 * a status query, and a status query that finds nothing may resubmit. Network and credential
 * failures travel as TaxxaException and become Unreachable or Rejected results.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;
using Microsoft.Extensions.Logging;

namespace Lanverex.Infrastructure.Fiscal;

/// <summary>
/// Taxxa: API única djson (métodos classTaxxa.*) con token por usuario. La firma del documento la
/// hace Taxxa con los certificados cargados en su panel.
/// </summary>
public sealed class TaxxaFiscalProvider : IFiscalProvider
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient in PostAsync, so any configuration registered
    /// for that named client applies to every Taxxa request, including token generation.
    /// </summary>
    public const string HttpClientName = "taxxa";
    /// <summary>Dominio del ambiente de pruebas de Taxxa: documentos sin valor legal, sin dominio propio.</summary>
    public const string DemoDomain = "demo1";

    /// <summary>Taxxa rechaza el documento si ya existe lo enviado: su rechazo automático por duplicado.</summary>
    private const int Duplicated = 6487;
    /// <summary>Taxxa acepta el documento pero la DIAN está caída; queda pendiente de reenvío.</summary>
    private static readonly int[] ContingencyCodes = { 1262, 1236, 2136 };

    private readonly System.Net.Http.IHttpClientFactory http;
    private readonly ILogger<TaxxaFiscalProvider> logger;
    /// <summary>
    /// Used for every number and date written into or parsed from Taxxa JSON, so the decimal
    /// separator stays "." whatever the server culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Keyed by CacheKey (endpoint, username and secret hash), so several businesses or
    /// environments sharing this instance keep separate tokens. An entry is overwritten on each new
    /// login and removed when a call reports a token error or when TestConnectionAsync forces a
    /// fresh login.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresUtc)> tokens = new();

    public TaxxaFiscalProvider(System.Net.Http.IHttpClientFactory http, ILogger<TaxxaFiscalProvider> logger)
    {
        this.http = http;
        this.logger = logger;
    }

    public Lanverex.Domain.Fiscal.FiscalProvider Kind => Lanverex.Domain.Fiscal.FiscalProvider.Taxxa;

    /// <summary>
    /// Posts the built document with fjDocumentAdd, sending "prod" only for the Production
    /// environment and "test" for any other. Then it classifies the reply: a transport or
    /// credential failure is returned unchanged, the duplicate code leads to a status lookup, a
    /// CUFE with code 0 or a contingency code yields Accepted or Received, and anything else is
    /// Rejected.
    /// </summary>
    public async Task<FiscalResult> SubmitAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct)
    {
        var response = await CallAsync(c, "classTaxxa.fjDocumentAdd", new JsonObject
        {
            ["wEnvironment"] = d.Environment == Lanverex.Domain.Fiscal.FiscalEnvironment.Production ? "prod" : "test",
            ["wVersionUBL"] = 2.1m,
            ["jDocument"] = BuildDocument(d)
        }, ct);
        // Failure is set only when CallAsync got no JSON object or caught a TaxxaException, and in
        // both cases Body is null. The null-forgiving access on the next line relies on that.
        if (response.Failure != null) return response.Failure;

        var body = response.Body!;
        // If the existing registration was accepted with the same total (a difference under 1,
        // read from the QR's ValTolFac line by SameTotal), it is taken to be this same document
        // and its status is returned as the submit result.
        if (response.Code == Duplicated)
        {
            // Passing false stops the status query from calling SubmitAsync again, which would
            // land back in this duplicate branch.
            var status = await GetStatusCoreAsync(d, c, ct, false);
            // El consecutivo ya lo usó otro documento con otro contenido: prohibido reintentar con el
            // mismo. Hay que tomar el siguiente número del rango y reenviar manualmente.
            return status.Outcome == FiscalOutcome.Accepted && !SameTotal(status.QrData, d)
                ? new FiscalResult(FiscalOutcome.Rejected, null, null, null, new[] { $"El número {d.Number} ya fue usado en Taxxa por otro documento. Revise el siguiente número del rango de numeración y reenvíe." })
                : status;
        }

        var jret = body["jret"] as JsonObject;
        // A reply without scufe falls through to the Rejected branch even when the code is 0,
        // because Str turns a missing or empty value into null.
        var cufe = Str(jret, "scufe");
        // A CUFE with code 0 or a contingency code means Taxxa registered the document. Whether
        // the DIAN approved it decides between Accepted and Received.
        if (cufe != null && (response.Code == 0 || ContingencyCodes.Contains(response.Code)))
        {
            // Only the exact string "Y" counts as DIAN approval; a missing field or any other
            // value gives Received.
            var validated = Str(jret, "yapprovedbytaxoffice") == "Y";
            var messages = Messages(body["smessage"]);
            // The reference falls back from rtaxxadocument to sref. The fixed text replaces the
            // message only when smessage yields no strings at all.
            return validated
                ? new FiscalResult(FiscalOutcome.Accepted, cufe, Qr(Str(jret, "sqr")), Str(jret, "rtaxxadocument") ?? Str(jret, "sref"),
                    Message: messages.Count > 0 ? string.Join("\n", messages) : "Documento validado por la DIAN.")
                : new FiscalResult(FiscalOutcome.Received, cufe, Qr(Str(jret, "sqr")), Str(jret, "rtaxxadocument") ?? Str(jret, "sref"),
                    Message: messages.Count > 0 ? string.Join("\n", messages) : "Registrado en Taxxa; la DIAN aún no confirma (contingencia).");
        }

        var detail = Messages(body["smessage"]);
        // When any message contains "Rechazo" (case-insensitive), only those are shown, so the
        // cashier sees rejection reasons without the other notes. Otherwise all messages are
        // shown, and with no messages the error code is reported. Code -1 here means rerror was
        // missing or not an integer.
        var rejected = detail.Where(e => e.Contains("Rechazo", StringComparison.OrdinalIgnoreCase)).ToList();
        return new FiscalResult(FiscalOutcome.Rejected, null, null, null,
            rejected.Count > 0 ? rejected : (detail.Count > 0 ? detail : new[] { $"Taxxa respondió el código {response.Code} sin detalle." }));
    }

    /// <summary>
    /// Public status query: a document Taxxa does not know is resubmitted instead of being reported
    /// as missing.
    /// </summary>
    public Task<FiscalResult> GetStatusAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct)
        => GetStatusCoreAsync(d, c, ct, true);

    /// <summary>
    /// Looks the document up with fjDocumentGet by its full number. The CUFE is read from
    /// jret.shash, or from the root shash when jret has none. A missing CUFE means Taxxa has no
    /// record. Otherwise wdocumentstatus decides the result: "O" is Accepted, "R" is Rejected, and
    /// any other value, including a missing one, is Received.
    /// </summary>
    private async Task<FiscalResult> GetStatusCoreAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct, bool resubmitIfMissing)
    {
        var response = await CallAsync(c, "classTaxxa.fjDocumentGet", new JsonObject { ["sReference"] = d.Number }, ct);
        if (response.Failure != null) return response.Failure;

        var jret = response.Body!["jret"] as JsonObject;
        var cufe = Str(jret, "shash") ?? Str(response.Body, "shash");
        if (cufe == null)
        {
            // Si Taxxa perdió el documento, lo reenviamos: el envío conserva el mismo número y el
            // CUFE depende sólo de esos datos, así queda el mismo documento y no un duplicado.
            return resubmitIfMissing
                ? await SubmitAsync(d, c, ct)
                : new FiscalResult(FiscalOutcome.Unreachable, Message: "Taxxa no tiene registrado el documento.");
        }

        var qr = Qr(Str(jret, "sqr"));
        var reference = Str(jret, "rtaxxadocument");
        // A Rejected result carries serrormessage when it is non-empty, otherwise a fixed text.
        // The CUFE, QR and reference are kept in every branch so the caller can still show them.
        return Str(jret, "wdocumentstatus") switch
        {
            "O" => new FiscalResult(FiscalOutcome.Accepted, cufe, qr, reference, Message: "Documento validado por la DIAN."),
            "R" => new FiscalResult(FiscalOutcome.Rejected, cufe, qr, reference, new[] { Str(jret, "serrormessage") is { Length: > 0 } e ? e : "La DIAN rechazó el documento." }),
            _ => new FiscalResult(FiscalOutcome.Received, cufe, qr, reference, Message: "Registrado en Taxxa; la DIAN aún no confirma.")
        };
    }

    /// <summary>
    /// Returns null instead of throwing on a transport failure or any nonzero code. On success the
    /// base64 receipt text is decoded into raw XML bytes.
    /// </summary>
    public async Task<byte[]?> DownloadXmlAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct)
    {
        var response = await CallAsync(c, "classTaxxa.fjDocumentReceiptGet", new JsonObject { ["sReference"] = d.Number }, ct);
        if (response.Failure != null || response.Code != 0) return null;
        // El XML puede venir en la raíz o en jret.sreceiptxml.
        var xml = Str(response.Body, "sreceiptxml") ?? Str(response.Body!["jret"] as JsonObject, "sreceiptxml");
        // Convert.FromBase64String throws FormatException if the field holds text that is not
        // valid base64.
        return xml == null ? null : Convert.FromBase64String(xml);
    }

    /// <summary>
    /// Removes the cached token first, so the check always performs a real login with the current
    /// credentials instead of returning a token saved earlier.
    /// </summary>
    public async Task<FiscalResult> TestConnectionAsync(FiscalCredentials c, CancellationToken ct)
    {
        try
        {
            // CacheKey calls Endpoint, which throws a TaxxaException when production has no
            // domain. That is why this line sits inside the try and the missing domain is reported
            // as Rejected.
            tokens.TryRemove(CacheKey(c), out _);
            await TokenAsync(c, ct);
            return new FiscalResult(FiscalOutcome.Accepted, Message: $"Conexión correcta con Taxxa ({Endpoint(c)}).");
        }
        catch (TaxxaException e)
        {
            // Network failures map to Unreachable. Missing or rejected credentials map to Rejected.
            return new FiscalResult(e.Unreachable ? FiscalOutcome.Unreachable : FiscalOutcome.Rejected, Message: e.Message);
        }
    }

    /// <summary>
    /// Rangos de numeración de la resolución: se leen de Taxxa para no configurarlos a mano.
    /// </summary>
    public async Task<IReadOnlyList<FiscalResolution>> GetResolutionsAsync(FiscalCredentials c, CancellationToken ct)
    {
        // Unlike the other operations, a failure here throws InvalidOperationException with the
        // failure text. The rerror code is not checked, so a body without jret or aret simply
        // parses to an empty list.
        var response = await CallAsync(c, "classTaxxa.fjAuthorizationGet", new JsonObject { }, ct);
        if (response.Failure != null) throw new InvalidOperationException(response.Failure.ErrorText);
        return ParseAuthorizations(response.Body!);
    }

    /// <summary>
    /// Reads jret, or aret only when jret is absent. Each object-valued member is one resolution
    /// whatever its key, and other members are skipped. Missing strings become "", missing or
    /// unparsable numbers 0, unreadable dates DateOnly.MinValue, and an empty technical key becomes
    /// null.
    /// </summary>
    internal static IReadOnlyList<FiscalResolution> ParseAuthorizations(JsonObject body)
    {
        var jret = (body["jret"] ?? body["aret"]) as JsonObject;
        if (jret == null) return Array.Empty<FiscalResolution>();

        var list = new List<FiscalResolution>();
        foreach (var (_, node) in jret)
        {
            if (node is not JsonObject o) continue;
            list.Add(new FiscalResolution(
                Prefix: Str(o, "sprefix") ?? "",
                ResolutionNumber: Str(o, "sresolutionnumber") ?? "",
                ValidFrom: DateOf(Str(o, "dvalidfrom") ?? Str(o, "tvalidfrom")),
                ValidTo: DateOf(Str(o, "dvalidto") ?? Str(o, "tvalidto")),
                From: Long(o, "irangefrom"),
                To: Long(o, "irangeto"),
                Current: Long(o, "irangenow"),
                TechnicalKey: Str(o, "stechnicalkey") is { Length: > 0 } key ? key : null));
        }
        return list;
    }

    /// <summary>
    /// Datos del comprador en la base fiscal de Taxxa por documento: <c>null</c> si aún no hay
    /// registro o Taxxa no respondió.
    /// </summary>
    public async Task<FiscalPartyInfo?> LookupPartyAsync(int docType, string document, FiscalCredentials c, CancellationToken ct)
    {
        // The numeric DIAN document type is converted with DocType, so an unmapped code is sent as
        // "CC".
        var response = await CallAsync(c, "classTaxxa.fjGetAcquirer", new JsonObject { ["sdoctype"] = DocType(docType), ["sDocId"] = document }, ct);
        // Transport failures and every nonzero code both give null, the same as "no record".
        return response.Failure == null && response.Code == 0 ? ParseAcquirer(response.Body!) : null;
    }

    internal static FiscalPartyInfo? ParseAcquirer(JsonObject body)
    {
        var o = body["jret"] as JsonObject;
        var name = Str(o, "sreceivername")?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        var email = Str(o, "sreceiveremail")?.Trim().ToLowerInvariant();
        // Taxxa guarda "sincorreo1@…" cuando no tiene correo real: eso no es un destino de envío.
        if (email is null or { Length: 0 } || !email.Contains('@')
            || email.StartsWith("sincorreo", StringComparison.Ordinal)
            || email.StartsWith("nocorreo", StringComparison.Ordinal))
            email = null;
        return new FiscalPartyInfo(name.ToUpperInvariant(), email);
    }

    /// <summary>
    /// Taxxa no ofrece reenvío del correo por API.
    /// </summary>
    public Task<FiscalResult?> ResendEmailAsync(FiscalDocumentData d, string email, FiscalCredentials c, CancellationToken ct)
        => Task.FromResult<FiscalResult?>(null);

    internal static JsonObject BuildDocument(FiscalDocumentData d)
    {
        // The POS adjustment note counts as both credit and POS, so it gets the billing reference
        // and also the POS cash-register blocks.
        var credit = d.Kind is ElectronicDocumentKind.CreditNote or ElectronicDocumentKind.PosAdjustmentNote;
        var pos = d.Kind is ElectronicDocumentKind.PosEquivalent or ElectronicDocumentKind.PosAdjustmentNote;
        // Lines with zero total and zero gross are dropped. A courtesy line with total 0 but a
        // gross value stays. This same filtered list drives the totals, the line counts and the
        // items, so they agree.
        var lines = d.Lines.Where(l => l.Total != 0 || l.Gross != 0).ToList();
        var lineExtension = R(lines.Sum(l => Math.Abs(l.Base)));
        // Absolute values send negative source amounts as positive. Example: bases 100 (tax code
        // "01") and 50 ("ZZ") give lineExtension 150 and taxable 100.
        var taxable = R(lines.Where(l => l.TaxCode != "ZZ").Sum(l => Math.Abs(l.Base)));
        // Liquor tax counts as tax. Example: base 100, IVA 19 and ICL 5 give a tax-inclusive
        // amount of 100 + 24 = 124.
        var taxAmount = R(lines.Sum(l => Math.Abs(l.Tax) + Math.Abs(l.LiquorTax)));
        // Payable comes from the document total, not from the line sums, so any gap between them
        // is sent unchanged.
        var payable = R(Math.Abs(d.Totals.Total));

        // The payment method comes from the largest payment by absolute amount. OrderByDescending
        // is stable, so on a tie the first listed payment wins. With no payments, "10" is sent.
        var payment = d.Payments.OrderByDescending(p => Math.Abs(p.Amount)).FirstOrDefault();

        // The default type "Pos" and code "20" cover PosEquivalent and any kind not listed. The
        // due date repeats the issue date. Credit notes send operation type "20" with a referenced
        // document and "22" without one; other documents send "10". An email is requested only
        // when SendEmail is set and the customer has a non-blank address.
        var document = new JsonObject
        {
            // La numeración de la resolución va en el XML UBL, así que el serializer de Taxxa debe
            // saber a qué documento pertenece el consecutivo: en ventas POS es "Pos", no "Invoice".
            ["wdocumenttype"] = d.Kind switch
            {
                ElectronicDocumentKind.Invoice => "Invoice",
                ElectronicDocumentKind.CreditNote => "CreditNote",
                ElectronicDocumentKind.PosAdjustmentNote => "PosCreditNote",
                _ => "Pos"
            },
            ["wdocumenttypecode"] = d.Kind switch
            {
                ElectronicDocumentKind.Invoice => "01",
                ElectronicDocumentKind.CreditNote => "91",
                ElectronicDocumentKind.PosAdjustmentNote => "94",
                _ => "20"
            },
            ["sdocumentprefix"] = d.Prefix,
            ["sdocumentsuffix"] = d.Consecutive.ToString(Inv),
            ["tissuedate"] = d.IssuedLocal.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            ["tduedate"] = d.IssuedLocal.ToString("yyyy-MM-dd", Inv),
            ["wpaymentmeans"] = 1,
            ["wpaymentmethod"] = payment?.MeansCode ?? "10",
            ["wbusinessregimen"] = d.Issuer.IsCompany ? 1 : 2,
            ["woperationtype"] = credit ? (d.Reference == null ? "22" : "20") : "10",
            ["nlineextensionamount"] = lineExtension,
            ["ntaxexclusiveamount"] = taxable,
            ["ntaxinclusiveamount"] = R(lineExtension + taxAmount),
            ["npayableamount"] = payable,
            ["rdocumenttemplate"] = "26190537",
            ["wcurrency"] = "COP",
            ["ssendemail"] = d.SendEmail && !string.IsNullOrWhiteSpace(d.Customer.Email) ? "Y" : "N",
            ["snotes"] = d.Notes ?? "",
            ["snotetop"] = d.Issuer.HeaderNote ?? d.Issuer.TaxRegime ?? "",
            // jextrainfo y jseller van siempre.
            ["jextrainfo"] = new JsonObject { ["ssalespersonname"] = d.Cashier ?? "", ["iitemscount"] = lines.Count, ["ilinescount"] = lines.Count },
            ["jseller"] = Seller(d.Issuer),
            ["jbuyer"] = Buyer(d.Customer),
            ["jdocumentitems"] = Items(lines)
        };
        // Sólo la factura electrónica lleva scustomizationid.
        if (d.Kind == ElectronicDocumentKind.Invoice) document["scustomizationid"] = "10";

        // Propina: va como cargo; la base es el valor de la venta sin impuestos.
        var tip = R(Math.Abs(d.Totals.Tip));
        // The tip is added only to non-credit documents. Example: tip 5000 on lineExtension 50000
        // gives a factor of 10, sent as "10", and payable grows by 5000. SameTotal adds the tip
        // back the same way. A zero lineExtension sends "0" so there is no division by zero.
        if (tip > 0 && !credit)
        {
            document["aallowancecharge"] = new JsonObject
            {
                ["0"] = new JsonObject
                {
                    ["schargeindicator"] = "true",
                    ["sallowancechargereason"] = "Propina",
                    ["sallowancechargereasoncode"] = "04",
                    ["smultiplierfactornumeric"] = lineExtension == 0 ? "0" : Math.Round(tip * 100 / lineExtension, 2).ToString("0.##", Inv),
                    ["namount"] = tip,
                    ["nbaseamount"] = lineExtension
                }
            };
            document["nchargetotalamount"] = tip;
            document["npayableamount"] = R(payable + tip);
        }

        // Ventas POS: datos del comprador (puntos) y de la caja.
        if (pos)
        {
            // Customer points are always sent as "0". The cash-register block falls back to
            // "CAJA", then to the issuer's address or city or "PRINCIPAL", and then to an empty
            // cashier name.
            document["jbuyerpoints"] = Pairs(("Codigo", "0"), ("NombresApellidos", d.Customer.Name), ("Puntos", "0"));
            // SubTotal is the pre-tax line sum with at most two decimals, for example 50000.5
            // becomes "50000.5".
            document["jcajapos"] = Pairs(
                ("PlacaCaja", d.CashRegister ?? "CAJA"),
                ("UbicaciónCaja", d.Issuer.Address ?? d.Issuer.City ?? "PRINCIPAL"),
                ("Cajero", d.Cashier ?? ""),
                ("TipoCaja", "Caja POS"),
                ("CódigoVenta", d.Number),
                ("SubTotal", lineExtension.ToString("0.##", Inv)));
        }
        // A note without a reference gets neither the subtype nor the billing reference. With a
        // reference, snotes is overwritten with the correction reason, replacing d.Notes, and a
        // missing CUFE is sent as "".
        if (credit && d.Reference != null)
        {
            document["sdocsubtype"] = d.Reference.CorrectionCode.ToString(Inv);
            document["jbillingreference"] = new JsonObject
            {
                ["sbillingreferenceid"] = d.Reference.Number,
                ["sbillingreferenceissuedate"] = d.Reference.IssuedLocal.ToString("yyyy-MM-dd", Inv),
                ["sbillingreferenceuuid"] = d.Reference.Cufe ?? ""
            };
            document["snotes"] = d.Reference.Reason;
        }
        return document;
    }

    /// <summary>
    /// jseller: datos, dirección y contacto del emisor; la dirección va también dentro de
    /// jcontact.jregistrationaddress.
    /// </summary>
    private static JsonObject Seller(FiscalSeller s)
    {
        // Built once and attached only inside jcontact. The town code goes into wprovincecode here
        // and into wtowncode at the seller's top level, and the country is always "CO".
        var address = new JsonObject
        {
            ["wdepartmentcode"] = s.DepartmentCode ?? "",
            ["scityname"] = s.City ?? "",
            ["saddressline1"] = s.Address ?? "",
            ["scountrycode"] = "CO",
            ["wprovincecode"] = s.TownCode ?? "",
            ["szip"] = s.PostalCode ?? ""
        };
        // The seller is always identified by NIT. The trade name falls back to the legal name, and
        // the legal name also fills the contact person.
        return new JsonObject
        {
            ["wlegalorganizationtype"] = s.IsCompany ? "company" : "person",
            ["sfiscalresponsibilities"] = s.Responsibilities,
            ["sdocid"] = s.Nit,
            ["sdoctype"] = "NIT",
            ["ssellername"] = s.Name,
            ["ssellerbrand"] = s.TradeName ?? s.Name,
            ["scontactperson"] = s.Name,
            ["saddresszip"] = s.PostalCode ?? "",
            ["wdepartmentcode"] = s.DepartmentCode ?? "",
            ["wtowncode"] = s.TownCode ?? "",
            ["scityname"] = s.City ?? "",
            ["jcontact"] = new JsonObject
            {
                ["selectronicmail"] = s.Email ?? "",
                ["stelephone"] = s.Phone ?? "",
                ["jregistrationaddress"] = address
            }
        };
    }

    /// <summary>
    /// Example: DocType 31 for a buyer who is not a final consumer gives company, "01", "IVA" and
    /// regime "48". DocType 13 gives person, "ZZ", "No aplica" and "49". A final consumer with a
    /// NIT stays a company with regime "48" but gets "ZZ".
    /// </summary>
    private static JsonObject Buyer(FiscalParty p)
    {
        // Comprador con NIT (31) va como empresa; cédula o consumidor final como persona.
        var company = p.DocType == 31;
        return new JsonObject
        {
            ["wlegalorganizationtype"] = company ? "company" : "person",
            ["scostumername"] = p.Name,
            // Sólo el comprador con NIT lleva el tributo IVA ("01"); los demás "ZZ".
            ["stributaryidentificationkey"] = p.IsFinalConsumer ? "ZZ" : company ? "01" : "ZZ",
            ["stributaryidentificationname"] = p.IsFinalConsumer || !company ? "No aplica" : "IVA",
            ["sfiscalresponsibilities"] = "R-99-PN",
            ["sfiscalregime"] = company ? "48" : "49",
            ["jpartylegalentity"] = new JsonObject
            {
                ["wdoctype"] = DocType(p.DocType),
                ["sdocno"] = p.Document,
                ["scorporateregistrationschemename"] = p.Name
            },
            ["jcontact"] = new JsonObject { ["scontactperson"] = p.Name, ["selectronicmail"] = p.Email ?? "", ["stelephone"] = p.Phone ?? "", ["jregistrationaddress"] = new JsonObject { ["saddressline1"] = p.Address ?? "", ["scountrycode"] = "CO" } }
        };
    }

    // DIAN → código de documento de identidad de Taxxa (CC, NIT, CE, PAS, TI, ...).
    internal static string DocType(int dianCode) => dianCode switch
    {
        11 => "RC", 12 => "TI", 13 => "CC", 21 => "TE", 22 => "CE",
        31 => "NIT", 41 => "PAS", 42 => "DEX", 47 => "PEP", 48 => "PPT", 50 => "FI", 91 => "NUIP",
        _ => "CC"
    };

    /// <summary>
    /// Items are keyed "0", "1", … in list order. Example: base 10000, 19 %, discount 1190 and
    /// quantity 2 give a pre-tax discount of R(1190 / 1.19) = 1000, gross 11000, unit price 5500
    /// and discount rate 9.09.
    /// </summary>
    private static JsonObject Items(IReadOnlyList<FiscalLine> lines)
    {
        var items = new JsonObject();
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var quantity = Math.Abs(l.Quantity);
            // TaxPercent is used here whatever the tax code, so an INC line's discount is also
            // taken off with its own rate.
            var rate = l.TaxPercent / 100m;
            var taxable = R(Math.Abs(l.Base));
            // Descuento de la línea sobre la base gravable (sin impuesto): el impuesto se calcula
            // sobre lo vendido.
            var discount = l.Discount == 0 ? 0m : R(Math.Abs(l.Discount) / (1 + rate));
            var gross = taxable + discount;
            // Four-decimal unit price; a zero quantity gives 0 instead of a division error.
            var unit = quantity == 0 ? 0 : Math.Round(gross / quantity, 4);
            // Obsequio (total 0 con valor de lista): precio y base gravable en cero; el valor de
            // referencia viaja en npricingreferenceprice.
            var courtesy = l.IsCourtesy && taxable == 0;

            // A courtesy line needs both the flag and a zero base, and it sends a unit price of 0.
            var item = new JsonObject
            {
                ["sdescription"] = l.Description,
                ["wunitcode"] = l.UnitCode,
                ["sstandarditemidentification"] = l.Code,
                ["sstandardidentificationcode"] = "999",
                ["nunitprice"] = courtesy ? 0m : unit,
                ["nusertotal"] = taxable,
                ["nquantity"] = quantity
            };
            // Runs whenever the base is zero but a unit value exists. Example: a courtesy line at
            // 19 % with discount 11900 has discount 10000 and gross 10000, so the list price
            // travels here and the allowance below is skipped.
            if (taxable == 0 && unit > 0)
            {
                item["npricingreferenceprice"] = unit;
                item["wpricingreferencetype"] = 1;
                item["ntypepricecode"] = 1;
            }
            // A zero-base line that is not marked as courtesy gets both the reference price and
            // this discount allowance.
            if (discount > 0 && !courtesy)
                item["aallowancecharge"] = new JsonObject
                {
                    ["0"] = new JsonObject
                    {
                        ["schargeindicator"] = "false",
                        ["sallowancechargereasoncode"] = "00", ["sallowancechargereason"] = "Descuento",
                        ["nrate"] = gross == 0 ? 0m : Math.Round(discount * 100 / gross, 2),
                        ["nbaseamount"] = gross,
                        ["namount"] = discount
                    }
                };

            // Tributos del renglón: IVA ("01") e INC ("04"); los demás códigos no se envían.
            var tax = l.TaxCode switch { "01" => "jiva", "04" => "jinc", _ => null };
            var taxes = new JsonObject();
            // The tax base is the line's taxable amount, not the gross before discount. ICL is
            // added next to it in the same jtax object.
            if (tax != null)
                taxes[tax] = new JsonObject { ["nrate"] = l.TaxPercent, ["sname"] = tax == "jiva" ? "IVA" : "INC", ["namount"] = R(Math.Abs(l.Tax)), ["nbaseamount"] = taxable };
            // Impuesto a los licores (ICL) del renglón.
            var icl = LiquorTax(l);
            if (icl != null) taxes["jICL"] = icl;
            // jtax is left out entirely when the line has neither IVA/INC nor liquor tax.
            if (taxes.Count > 0) item["jtax"] = taxes;

            items[i.ToString(Inv)] = item;
        }
        return items;
    }

    // ICL como lo espera Taxxa: valor total y por unidad.
    internal static JsonObject? LiquorTax(FiscalLine l)
    {
        // Example: ICL 3000 over quantity 4 gives a per-unit amount of 750. A zero amount or
        // quantity gives null, so the caller adds no jICL.
        var amount = R(Math.Abs(l.LiquorTax));
        var quantity = Math.Abs(l.Quantity);
        if (amount == 0 || quantity == 0) return null;
        return new JsonObject
        {
            ["sname"] = "ICL",
            ["namount"] = amount,
            ["nperunitamount"] = Math.Round(amount / quantity, 4, MidpointRounding.AwayFromZero),
            ["wunitcode"] = l.UnitCode,
            ["nbaseunitmeasuere"] = quantity,
            ["nbaseamount"] = 0
        };
    }

    /// <summary>
    /// Taxxa lists go as objects with numbered keys. Example: ("A", "1") becomes {"0": {"sname":
    /// "A", "svalue": "1"}}.
    /// </summary>
    private static JsonObject Pairs(params (string Name, string Value)[] pairs)
    {
        var array = new JsonObject();
        for (var i = 0; i < pairs.Length; i++)
            array[i.ToString(Inv)] = new JsonObject { ["sname"] = pairs[i].Name, ["svalue"] = pairs[i].Value };
        return array;
    }

    /// <summary>
    /// Exposes CallAsync's raw code, body and failure to other internal callers while the Response
    /// record stays private.
    /// </summary>
    internal async Task<(int Code, JsonObject? Body, FiscalResult? Failure)> InvokeAsync(FiscalCredentials c, string method, JsonObject parameters, CancellationToken ct)
    {
        var response = await CallAsync(c, method, parameters, ct);
        return (response.Code, response.Body, response.Failure);
    }

    /// <summary>
    /// The loop runs at most twice: only a first attempt can retry. Parameters are deep-cloned on
    /// each use because a System.Text.Json node can have only one parent, and the same object is
    /// reused on the retry and in the catch record.
    /// </summary>
    private async Task<Response> CallAsync(FiscalCredentials c, string method, JsonObject parameters, CancellationToken ct)
    {
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                var token = await TokenAsync(c, ct);
                var body = new JsonObject
                {
                    ["sToken"] = token,
                    ["jApi"] = new JsonObject { ["sMethod"] = method, ["jParams"] = parameters.DeepClone() }
                };
                // El token no se guarda en el registro de llamadas ni en los errores que se le
                // muestran al cajero.
                var sent = (JsonObject)body.DeepClone();
                // Only the copy is masked; body keeps the real token for the request.
                sent["sToken"] = "***";

                var (status, json) = await PostAsync(c, body, ct);
                // Recorded before the result is checked, so replies that could not be parsed are
                // logged too, with a null response.
                FiscalExchanges.Record(method, sent.ToJsonString(), json?.ToJsonString());
                var code = json?["rerror"] is JsonValue v && v.TryGetValue<int>(out var intCode) ? intCode : -1;
                // A response that is not a JSON object counts as "no answer" (Unreachable), the
                // same as a network failure.
                if (json == null)
                    return new Response(-1, null, new FiscalResult(FiscalOutcome.Unreachable, Message: $"Taxxa no respondió correctamente (HTTP {(int)status})."));

                // A nonzero code whose messages mention "token" makes the cached token stale. It
                // is dropped, and the next pass logs in again and repeats the call once.
                if (code != 0 && attempt == 0 && MessageText(json).Contains("token", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.TryRemove(CacheKey(c), out _);
                    continue;
                }
                return new Response(code, json, null);
            }
        }
        catch (TaxxaException e)
        {
            // Catches TaxxaException from TokenAsync or PostAsync on any attempt. PostAsync turns
            // caller cancellation into this exception as well, so a cancelled call returns an
            // Unreachable result instead of throwing.
            FiscalExchanges.Record(method, new JsonObject { ["sToken"] = "***", ["jApi"] = new JsonObject { ["sMethod"] = method, ["jParams"] = parameters.DeepClone() } }.ToJsonString(),
                JsonSerializer.Serialize(new { error = e.Message }));
            return new Response(-1, null, new FiscalResult(e.Unreachable ? FiscalOutcome.Unreachable : FiscalOutcome.Rejected, Message: e.Message));
        }
    }

    /// <summary>
    /// Credentials are checked only when there is no live cached token. The login request carries
    /// no sToken. A missing JSON reply throws as unreachable, and a reply without stoken throws as
    /// not unreachable, which callers map to Rejected.
    /// </summary>
    private async Task<string> TokenAsync(FiscalCredentials c, CancellationToken ct)
    {
        var key = CacheKey(c);
        if (tokens.TryGetValue(key, out var cached) && cached.ExpiresUtc > DateTime.UtcNow)
            return cached.Token;

        if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Secret))
            throw new TaxxaException("Falta el usuario o la contraseña de Taxxa en la configuración de facturación electrónica.", false);

        var (status, json) = await PostAsync(c, new JsonObject
        {
            ["jApi"] = new JsonObject { ["sMethod"] = "classTaxxa.fjTokenGenerate", ["jParams"] = new JsonObject { ["sEmail"] = c.Username, ["sPass"] = c.Secret } }
        }, ct);
        if (json == null) throw new TaxxaException($"Taxxa no respondió al pedir el token (HTTP {(int)status}).", true);

        var token = Str(json["jret"] as JsonObject, "stoken");
        if (token == null)
        {
            var reason = MessageText(json);
            throw new TaxxaException("Taxxa rechazó las credenciales: " + (reason.Length > 0 ? reason : "usuario o contraseña inválidos") + ".", false);
        }

        // Se cachea 20 h o hasta el vencimiento que informe Taxxa, lo que ocurra antes.
        var expires = DateTime.UtcNow.AddHours(20);
        // texpires is read as UTC. Example: a value 10 hours away replaces the 20-hour limit. A
        // past value stores an entry that is already expired, so the next call logs in again. An
        // unparsable value keeps 20 hours.
        if (DateTime.TryParse(Str(json["jret"] as JsonObject, "texpires"), Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) && parsed < expires)
            expires = parsed;
        tokens[key] = (token, expires);
        return token;
    }

    /// <summary>
    /// The HTTP status is not checked, so an error status with a JSON body is parsed like a
    /// success. A reply that is valid JSON but not an object gives null without a log entry. The
    /// TaskCanceledException clause must stay before OperationCanceledException because it derives
    /// from it. Its filter separates an HttpClient timeout from the caller's own cancellation.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonObject? Json)> PostAsync(FiscalCredentials c, JsonObject payload, CancellationToken ct)
    {
        var client = http.CreateClient(HttpClientName);
        try
        {
            using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(Endpoint(c), content, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            try
            {
                return (response.StatusCode, JsonNode.Parse(text) as JsonObject);
            }
            catch (JsonException)
            {
                // Only the first 300 characters of the body are logged.
                logger.LogWarning("Taxxa devolvió una respuesta no JSON (HTTP {Status}): {Body}", (int)response.StatusCode, text.Length > 300 ? text[..300] : text);
                return (response.StatusCode, null);
            }
        }
        catch (HttpRequestException e)
        {
            throw new TaxxaException("No hay conexión con Taxxa: " + e.Message, true);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TaxxaException("Taxxa no respondió a tiempo.", true);
        }
        catch (OperationCanceledException)
        {
            throw new TaxxaException("Sin respuesta de Taxxa en el tiempo de espera de la caja.", true);
        }
    }

    // ---------------------------------------------------------------- config/parsing

    internal static string Endpoint(FiscalCredentials c)
    {
        // Si ya hay un endpoint guardado se usa tal cual; si no, la URL completa o el dominio de
        // conexión de Taxxa que haya tecleado el usuario; y si no, demo1 en pruebas (en producción
        // el dominio del negocio es obligatorio).
        if (!string.IsNullOrEmpty(c.Endpoint)) return c.Endpoint.Trim();
        // A provider key containing "://" is taken as a complete URL and used without changes.
        if (!string.IsNullOrEmpty(c.ProviderKey) && c.ProviderKey.Contains("://", StringComparison.Ordinal))
            return c.ProviderKey.Trim();
        var domain = string.IsNullOrEmpty(c.ProviderKey)
            ? (c.Environment != Lanverex.Domain.Fiscal.FiscalEnvironment.Test
                ? throw new TaxxaException("Indique el dominio que Taxxa asignó al negocio (por ejemplo: minegocio) para el ambiente de producción.", false)
                : DemoDomain)
            : Domain(c.ProviderKey);
        return "https://" + domain + ".taxxa.co/api2.djson";
    }

    /// <summary>"demo1", "demo1.taxxa.co" o "demo1.taxxa.co/api2.djson" → "demo1".</summary>
    internal static string Domain(string key)
    {
        // Keeps the first non-empty segment before '/', so "demo1.taxxa.co/api2.djson" becomes
        // "demo1.taxxa.co" and then "demo1".
        var host = key.Trim().ToLowerInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return host.EndsWith(".taxxa.co", StringComparison.Ordinal) ? host[..^".taxxa.co".Length] : host;
    }

    /// <summary>
    /// Can throw through Endpoint. The secret appears only as its string hash. Because .NET
    /// randomizes string hashes per process, these keys only have meaning inside this in-memory
    /// cache.
    /// </summary>
    private static string CacheKey(FiscalCredentials c) => $"{Endpoint(c)}|{c.Username}|{c.Secret?.GetHashCode()}";

    /// <summary>
    /// Strings come back as they are, with "" turned into null. Numbers and booleans come back as
    /// their JSON text (123 becomes "123"). Objects, arrays, JSON null and missing keys give null.
    /// </summary>
    internal static string? Str(JsonObject? o, string key)
        => o?[key] is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? (string.IsNullOrEmpty(s) ? null : s) : v.ToJsonString())
            : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string ("150" gives 150); anything else, or a missing
    /// key, gives 0.
    /// </summary>
    private static long Long(JsonObject o, string key)
        => o[key] is JsonValue v
            ? (v.TryGetValue<long>(out var n) ? n
                : v.TryGetValue<string>(out var s) && long.TryParse(s, Inv, out var p) ? p : 0)
            : 0;

    /// <summary>
    /// Recoge los textos del smessage de Taxxa sin asumir su forma (un texto, un objeto anidado o
    /// una lista de renglones).
    /// </summary>
    internal static List<string> Messages(JsonNode? node)
    {
        // Collects strings depth-first in document order. Numbers and booleans are ignored, and a
        // null node yields an empty list.
        var list = new List<string>();
        Walk(node);
        return list;

        void Walk(JsonNode? n)
        {
            switch (n)
            {
                case JsonValue v when v.TryGetValue<string>(out var s):
                    if (s.Length > 0) list.Add(s.Trim());
                    break;
                case JsonObject o:
                    foreach (var (_, child) in o) Walk(child);
                    break;
                case JsonArray a:
                    foreach (var child in a) Walk(child);
                    break;
            }
        }
    }

    /// <summary>
    /// Used both to detect token errors in CallAsync and as the rejection reason in TokenAsync.
    /// </summary>
    private static string MessageText(JsonObject body) => string.Join(" ", Messages(body["smessage"]));

    /// <summary>
    /// Decodes HTML entities in the QR text, for example "&amp;amp;" becomes "&amp;".
    /// </summary>
    private static string? Qr(string? sqr) => sqr == null ? null : WebUtility.HtmlDecode(sqr);

    private static bool SameTotal(string? qr, FiscalDocumentData d)
    {
        // A missing QR, a missing ValTolFac line or an unparsable value all count as "same", so
        // only a readable total that differs flags a conflict. Example: ValTolFac 119000.00 with
        // total 110000 and tip 9000 on an invoice gives a difference of 0. A '\r' left by CRLF
        // line ends is removed by Trim.
        if (qr == null) return true;
        var line = qr.Split('\n').FirstOrDefault(l => l.StartsWith("ValTolFac:", StringComparison.Ordinal));
        return line == null
               || !decimal.TryParse(line["ValTolFac:".Length..].Trim(), NumberStyles.Number, Inv, out var validated)
               || Math.Abs(validated - (Math.Abs(d.Totals.Total)
                   + (d.Kind is ElectronicDocumentKind.CreditNote or ElectronicDocumentKind.PosAdjustmentNote ? 0m : Math.Abs(d.Totals.Tip)))) < 1;
    }

    /// <summary>
    /// Midpoint values round away from zero: 2.345 becomes 2.35, where banker's rounding would give
    /// 2.34.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The time part is dropped; null or unparsable text gives DateOnly.MinValue.
    /// </summary>
    internal static DateOnly DateOf(string? s)
        => DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? DateOnly.FromDateTime(d) : DateOnly.MinValue;

    /// <summary>
    /// Both failure paths build this with Code -1 and a null Body, so a non-null Failure always
    /// means there is no body.
    /// </summary>
    private sealed record Response(int Code, JsonObject? Body, FiscalResult? Failure);

    /// <summary>
    /// Every call to TokenAsync and PostAsync in this class runs inside the try in CallAsync or
    /// TestConnectionAsync, where this exception is turned into a FiscalResult.
    /// </summary>
    private sealed class TaxxaException : Exception
    {
        /// <summary>
        /// Unreachable separates network and timeout failures from configuration or credential
        /// errors. Callers map them to Unreachable and Rejected.
        /// </summary>
        public TaxxaException(string message, bool unreachable) : base(message) => Unreachable = unreachable;
        public bool Unreachable { get; }
    }
}
