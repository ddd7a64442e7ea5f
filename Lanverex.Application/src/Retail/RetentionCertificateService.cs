/*
 * Produces supplier retention certificates from purchase records. DocumentsAsync turns a local
 * date range into UTC bounds in the business time zone. It then collects the matching retention
 * lines from purchase entries, plus the amounts that purchase returns reversed for the chosen
 * kind. SuppliersAsync summarizes those per supplier. BuildAsync groups one supplier's lines into
 * certificate data, which PdfAsync renders to a file and EmailAsync renders and mails. EmailAsync
 * then writes an audit entry and saves it through the unit of work.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Common;
using System.Net;
namespace Lanverex.Application.Retail;
public sealed class RetentionCertificateService { private readonly IDataStore Data; private readonly IUnitOfWork Uow; private readonly IClock Clocks; private readonly ReferenceData Reference; private readonly IRetentionCertificateRenderer Renderer; private readonly MessagingService Messaging; private readonly IAuditLog Audits;
 public RetentionCertificateService(IDataStore data, IUnitOfWork uow, IClock clock, ReferenceData reference, IRetentionCertificateRenderer renderer, MessagingService messaging, IAuditLog audit) { Data = data; Uow = uow; Clocks = clock; Reference = reference; Renderer = renderer; Messaging = messaging; Audits = audit; }
 /// <summary>
 /// Country culture used to format the net amount in the email body, so thousands separators follow
 /// local rules.
 /// </summary>
 private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;
 // El documento sale de los libros: las retenciones de las entradas del rango, menos la parte que cada devolución devolvió.
 private async Task<(List<Item> Items, List<(PurchaseReturn Return, decimal Refund)> Reversals)> DocumentsAsync(RetentionType kind, DateOnly from, DateOnly to, Guid? supplierId, CancellationToken ct) { if (to < from) (from, to) = (to, from); if (to.DayNumber - from.DayNumber > 366) throw new AppException(AppErrorKind.Validation, "certificate.range", "El certificado cubre como máximo un año."); var tz = (await Reference.BusinessAsync(ct)).TimeZoneId; var start = Clocks.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz); var end = Clocks.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz); var query = Data.Query<PurchaseEntry>().Where(p => p.OccurredUtc >= start && p.OccurredUtc < end && p.SupplierId != null && p.RetentionTotal > 0); var refunds = Data.Query<PurchaseReturn>().Where(r => r.OccurredUtc >= start && r.OccurredUtc < end && r.SupplierId != null && r.RetentionTotal > 0); if (supplierId is { } sid) { query = query.Where(p => p.SupplierId == sid); refunds = refunds.Where(r => r.SupplierId == sid); } var purchases = await Data.ListAsync(query, ct); var returns = await Data.ListAsync(refunds, ct); var ids = returns.Where(r => r.PurchaseEntryId != null).Select(r => r.PurchaseEntryId!.Value).Distinct().ToList(); var sources = (await Data.ListAsync(Data.Query<PurchaseEntry>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id); var items = purchases.SelectMany(p => p.Retentions.Where(r => r.Kind == (int)kind && r.Amount != 0).Select(r => new Item(p, r))).ToList(); var reversals = returns.Select(r => (Return: r, Refund: ReportService.Reversed(r, r.PurchaseEntryId is { } id ? sources.GetValueOrDefault(id) : null, kind))).Where(x => x.Refund != 0).ToList(); return (items, reversals); }
 /// <summary>
 /// Supplier ids come from both retention lines and reversals, so a supplier whose only activity in
 /// the range was a return still appears, with zero base and a negative net. When the supplier
 /// record is missing, the name falls back to the first name stored on a purchase or return. The
 /// count is of distinct purchases, since one purchase can give several items. Example: retentions
 /// of 100 and 50 with a refund of 30 give a Net of 120. Rows sort by Net descending, then by name.
 /// </summary>
 public async Task<IReadOnlyList<RetentionCertificateSupplierDto>> SuppliersAsync(Actor actor, RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct = default) { actor.Require("reports.view"); var (items, reversals) = await DocumentsAsync(kind, from, to, null, ct); var ids = items.Select(i => i.Purchase.SupplierId!.Value).Concat(reversals.Select(r => r.Return.SupplierId!.Value)).Distinct().ToList(); var suppliers = (await Data.ListAsync(Data.Query<Supplier>().Where(s => ids.Contains(s.Id)), ct)).ToDictionary(s => s.Id); return ids.Select(id => { var lines = items.Where(i => i.Purchase.SupplierId == id).ToList(); var refund = reversals.Where(r => r.Return.SupplierId == id).Sum(r => r.Refund); var supplier = suppliers.GetValueOrDefault(id); var name = supplier?.Name ?? lines.Select(i => i.Purchase.SupplierName).Concat(reversals.Where(r => r.Return.SupplierId == id).Select(r => r.Return.SupplierName)).First(); return new RetentionCertificateSupplierDto(id, name, supplier?.TaxId, supplier?.Email, lines.Select(i => i.Purchase.Id).Distinct().Count(), lines.Sum(i => i.Retention.Base), lines.Sum(i => i.Retention.Amount) - refund); }).OrderByDescending(x => x.Net).ThenBy(x => x.Name).ToList(); }
 // Une las líneas de la MISMA retención del MISMO concepto y tarifa —si en el periodo ocurrió más de una vez—.
 private async Task<(RetentionCertificateData Data, Supplier Supplier)> BuildAsync(Guid supplierId, RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct) { if (to < from) (from, to) = (to, from); var supplier = await Data.FirstOrDefaultAsync(Data.Query<Supplier>().Where(s => s.Id == supplierId), ct) ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado."); var (items, reversals) = await DocumentsAsync(kind, from, to, supplierId, ct); if (items.Count == 0 && reversals.Count == 0) throw new AppException(AppErrorKind.Validation, "certificate.empty", $"A {supplier.Name} no se le practicó {RetentionCertificateText.InSentence(kind)} en ese periodo.");
  // Lines group on the trimmed, upper-cased concept plus the rate, so names that differ only in
  // case or spacing merge. For Vat, the first amount is the sum of Totals over distinct purchases
  // in the group, so a purchase with two matching lines counts once. Other kinds repeat the summed
  // retention base. Lines sort by concept, then by rate descending.
  var business = await Reference.BusinessAsync(ct); var lines = items.GroupBy(i => (Concept: i.Retention.Name.Trim().ToUpperInvariant(), Rate: i.Retention.RatePercent)).Select(g => new RetentionCertificateLine(g.Key.Concept, g.Key.Rate, kind == RetentionType.Vat ? g.Select(i => i.Purchase).DistinctBy(p => p.Id).Sum(p => p.Total) : g.Sum(i => i.Retention.Base), g.Sum(i => i.Retention.Base), g.Sum(i => i.Retention.Amount))).OrderBy(l => l.Concept).ThenByDescending(l => l.RatePercent).ToList();
  // The issue date is today's local date in the business time zone. The address joins only the
  // non-blank parts of address and city. Reversals are passed as one total and are not subtracted
  // from the individual lines.
  var today = DateOnly.FromDateTime(Clocks.ToLocal(Clocks.UtcNow, business.TimeZoneId)); var title = RetentionCertificateText.Title(kind); var agent = Nit(business.TaxId); return (new RetentionCertificateData(kind, title, RetentionCertificateText.Period(from, to), business.City, today, business.Name, agent, string.Join(" · ", new[] { business.Address, business.City }.Where(x => !string.IsNullOrWhiteSpace(x))), business.IsCompany, supplier.Name, Document(supplier.DocumentType, supplier.TaxId), lines, reversals.Sum(r => r.Refund), Reference.BusinessLogo(business)), supplier); }
 /// <summary>
 /// Permission is checked before any data is read; BuildAsync raises the not-found and empty-period
 /// errors.
 /// </summary>
 public async Task<(byte[] Bytes, string FileName)> PdfAsync(Actor actor, Guid supplierId, RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct = default) { actor.Require("reports.view"); var (data, supplier) = await BuildAsync(supplierId, kind, from, to, ct); return (Renderer.Render(data), FileName(data, supplier)); }
 /// <summary>
 /// The email check runs after BuildAsync, so an unknown supplier or an empty period is reported
 /// before a missing address.
 /// </summary>
 public async Task<RetentionCertificateSentDto> EmailAsync(Actor actor, Guid supplierId, RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct = default) { actor.Require("reports.view"); var (data, supplier) = await BuildAsync(supplierId, kind, from, to, ct); if (string.IsNullOrWhiteSpace(supplier.Email)) throw new AppException(AppErrorKind.Validation, "certificate.no_email", supplier.Name + " no tiene correo en su ficha."); var bytes = Renderer.Render(data);
  // Every interpolated text is HTML-encoded. The title's first character is replaced with "c" so
  // the title reads mid-sentence. Net is formatted with N0, so no decimals are shown.
  var body = $"<p>Señores {WebUtility.HtmlEncode(data.Supplier)}:</p>" + $"<p>Adjuntamos el {WebUtility.HtmlEncode("c" + data.Title[1..])} correspondiente a {WebUtility.HtmlEncode(Lower(data.Period))}, " + $"por <b>${data.Net.ToString("N0", Culture)}</b>.</p><p>Cordialmente,<br>{WebUtility.HtmlEncode(data.Agent)}<br>{WebUtility.HtmlEncode(data.AgentTaxId)}</p>";
  // The audit entry is added only after SendEmailAsync returns, and SaveChangesAsync persists it.
  // If sending throws, nothing is audited.
  await Messaging.SendEmailAsync(supplier.Email, data.Title + " · " + data.Period, body, new[] { new OutgoingAttachment(FileName(data, supplier), "application/pdf", bytes) }, ct); Audits.Add(new AuditEntry(Clocks.UtcNow, "retention.certificate_email", actor.UserId, null, actor.Terminal, $"{RetentionCertificateText.Short(kind)} {data.Period} {supplier.Name} → {supplier.Email}")); await Uow.SaveChangesAsync(ct); return new RetentionCertificateSentDto(supplier.Email); }
 // Pone el periodo en minúscula para usarlo dentro de una frase.
 private static string Lower(string period) => period.Length > 0 && !period.StartsWith("Del ", StringComparison.Ordinal) ? char.ToLowerInvariant(period[0]) + period[1..] : period.Replace("Del ", "el periodo del ", StringComparison.Ordinal);
 /// <summary>
 /// Any kind other than Source or Vat is named "reteica". In the period, non-alphanumerics become
 /// dashes, runs of dashes collapse to one, and the ends are trimmed: "Ab, Cd" gives "ab-cd".
 /// </summary>
 private static string FileName(RetentionCertificateData d, Supplier s) { var kind = d.Kind switch { RetentionType.Source => "retefuente", RetentionType.Vat => "reteiva", _ => "reteica" }; var who = s.TaxId is { Length: > 0 } ? TaxIds.Digits(s.TaxId) : s.Name; var period = new string(d.Period.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-'); while (period.Contains("--", StringComparison.Ordinal)) period = period.Replace("--", "-", StringComparison.Ordinal); return $"certificado-{kind}-{who}-{period}.pdf"; }
 /// <summary>
 /// Only a digit string of 1 to 15 characters gets the check digit appended. An empty or longer
 /// value gives the placeholder "NIT —".
 /// </summary>
 private static string Nit(string? taxId) { var digits = TaxIds.Digits(taxId ?? ""); return digits is { Length: > 0 and <= 15 } ? $"NIT {digits}-{TaxIds.CheckDigit(digits)}" : "NIT —"; }
 /// <summary>
 /// Document type 31 goes through Nit and gains a check digit; types 13, 22 and 41 prefix the tax
 /// id as given. Any other type gets a generic prefix, and a blank tax id gives "Sin documento"
 /// whatever the type.
 /// </summary>
 private static string Document(int type, string? taxId) => string.IsNullOrWhiteSpace(taxId) ? "Sin documento" : type switch { 31 => Nit(taxId), 13 => "C.C. " + taxId, 22 => "C.E. " + taxId, 41 => "Pasaporte " + taxId, _ => "Documento " + taxId };
 /// <summary>
 /// Pairs a purchase with one of its retention lines of the requested kind. A purchase with several
 /// such lines yields several Items, which is why callers apply Distinct on the purchase id.
 /// </summary>
 private sealed record Item(PurchaseEntry Purchase, PurchaseRetention Retention); }
