/*
 * Builds the nested JSON for one electronic payroll document, sends it as fjPayrollAdd through the
 * shared TaxxaFiscalProvider and turns the reply into a FiscalResult. SubmitAsync passes the
 * output of Build to InvokeAsync, then reads the status code and the jret object to choose
 * Accepted, Received or Rejected. Build fills three position-keyed maps (incomes, deductions, work
 * time) from the document's lines. It nests them under a single worker keyed by the document
 * number, then adds the employer and, for adjustments, the base document. Status checks reuse
 * SubmitAsync, and XML download always yields null.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Payroll;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;
using Lanverex.Infrastructure.Fiscal;

namespace Lanverex.Infrastructure.Payroll;

/// <summary>
/// Electronic payroll through the same Taxxa as invoicing. Each document is created under the
/// name of an <b>employer</b>: <c>fjPayrollAdd</c> takes the employer fields — name, NIT and
/// address — and the workers keyed by document type, NIT, name and number.
/// </summary>
public sealed class TaxxaPayrollProvider : IPayrollProvider
{
	/// <summary>
	/// Shared provider that performs the remote call and supplies the Str and Messages helpers used
	/// to read the reply.
	/// </summary>
	private readonly TaxxaFiscalProvider _taxxa;
	private readonly ILogger<TaxxaPayrollProvider> _logger;

	/// <summary>The document number is already registered.</summary>
	private const int Duplicated = 6487;
	/// <summary>
	/// Status codes that count as success like 0, but only when the reply also carries a CUNE.
	/// </summary>
	private static readonly int[] ContingencyCodes = [1262, 1236, 2136];
	/// <summary>
	/// Invariant culture, so dates and numeric keys never pick up the server's locale.
	/// </summary>
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	public TaxxaPayrollProvider(TaxxaFiscalProvider taxxa, ILogger<TaxxaPayrollProvider> logger)
	{
		_taxxa = taxxa;
		_logger = logger;
	}

	public FiscalProvider Kind => FiscalProvider.Taxxa;

	public async Task<FiscalResult> SubmitAsync(
		PayrollDocumentData d, FiscalCredentials c, CancellationToken ct)
	{
		// InvokeAsync returns the status code, the parsed body and a ready failure result; when
		// that failure is set the body is not read at all.
		var (status, body, fail) = await _taxxa.InvokeAsync(
			c, "classTaxxa.fjPayrollAdd", new JsonObject { ["jPayroll"] = Build(d) }, ct);
		if (fail is not null)
			return fail;

		// Logged before any branching, so every reply that got past the transport failure leaves
		// its status in the log.
		_logger.LogInformation("Taxxa nómina {Number}: rerror {Code}", d.Number, status);

		// Checked before jret is read, so a duplicate always ends as Rejected with guidance to
		// change the payroll consecutive, whatever the body holds.
		if (status == Duplicated)
			return new FiscalResult(FiscalOutcome.Rejected, null, null, null,
				[$"El número {d.Number} ya está registrado en Taxxa. Revise en su portal si fue aceptado y, si no, cambie el consecutivo de nómina electrónica en Nómina › Ajustes de nómina."], null);

		var ret = body["jret"] as JsonObject;
		// The first present of scune, scufe and shash is used. If none is present the code reaches
		// the final Rejected branch, even when the status is 0.
		var cune = TaxxaFiscalProvider.Str(ret, "scune") ?? TaxxaFiscalProvider.Str(ret, "scufe") ?? TaxxaFiscalProvider.Str(ret, "shash");
		var messages = TaxxaFiscalProvider.Messages(body["smessage"]);

		// Example: status 0 with scune gives the accepted branch. A status listed in
		// ContingencyCodes with a CUNE also gives it. Status 0 with no CUNE field gives Rejected.
		if (cune is not null && (status == 0 || ContingencyCodes.Contains(status)))
		{
			// Missing or "Y" means Accepted; anything else means Received.
			var approved = TaxxaFiscalProvider.Str(ret, "yapprovedbytaxoffice");
			var qr = TaxxaFiscalProvider.Str(ret, "sqr");
			var reference = TaxxaFiscalProvider.Str(ret, "sref") ?? TaxxaFiscalProvider.Str(ret, "sdocumentreference");
			// A missing approval flag counts as accepted. Any value other than "Y" gives Received
			// with the same CUNE, QR and reference.
			return approved is null or "Y"
				? new FiscalResult(FiscalOutcome.Accepted, cune, qr, reference, null, messages.Count > 0 ? string.Join("\n", messages) : "Nómina validada por la DIAN.")
				// The document is in Taxxa but the DIAN has not confirmed it (contingency):
				// keep polling until it is.
				: new FiscalResult(FiscalOutcome.Received, cune, qr, reference, null, "Registrada en Taxxa; la DIAN aún no confirma.");
		}

		// Rejected carries the provider's messages; when there are none, a single message quoting
		// the raw status code stands in for them.
		return new FiscalResult(FiscalOutcome.Rejected, null, null, null, messages.Count > 0 ? messages : [$"Taxxa respondió el código {status} sin detalle."], null);
	}

	// Payroll has no status query: re-submitting returns the CUNE while it is kept.
	public Task<FiscalResult> GetStatusAsync(
		PayrollDocumentData d, FiscalCredentials c, CancellationToken ct)
		=> SubmitAsync(d, c, ct);

	// Payroll XML is not downloadable through this provider.
	public Task<byte[]?> DownloadXmlAsync(
		PayrollDocumentData d, FiscalCredentials c, CancellationToken ct)
		=> Task.FromResult<byte[]?>(null);

	// ------------------------------------------------------------------ payload

	/// <summary>Rounds an amount to the cent, halves away from zero.</summary>
	private static decimal N(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
	/// <summary>
	/// A null date stays null, so the JSON field is sent as null rather than omitted.
	/// </summary>
	private static string? D(DateOnly? d) => d?.ToString("yyyy-MM-dd", Inv);

	/// <summary>
	/// Maps the numeric document type to the provider's code, for example 13 → "cc" and 31 → "nit".
	/// Any unlisted value, such as 99, also falls back to "cc" instead of failing.
	/// </summary>
	internal static string DocType(int dian) => dian switch
	{
		11 => "rc",   // registro civil
		12 => "ti",   // tarjeta de identidad
		13 => "cc",   // cédula de ciudadanía
		21 => "te",   // tarjeta de extranjería
		22 => "ce",   // cédula de extranjería
		31 => "nit",
		41 => "pas",  // pasaporte
		42 => "fi",   // documento de identificación extranjero
		47 => "pep",  // permiso especial de permanencia
		50 => "fn",
		91 => "nuip",
		_ => "cc",
	};

	/// <summary>
	/// Assembles the whole request: body lines first, then the payroll record, the worker, the root
	/// with the employer, and finally the optional adjustment block. It returns one root object.
	/// </summary>
	internal static JsonObject Build(PayrollDocumentData d)
	{
		var w = d.Worker;
		// Split keeps the first word apart and the rest together. For example, "A B C" gives ("A",
		// "B C") and an empty string gives ("", null).
		var (firstName, secondName) = Split(w.FirstName);
		var (surname, secondSurname) = Split(w.LastName);

		// Each map becomes a JSON object keyed "0", "1", … in insertion order, through AddIncome,
		// AddDeduction or the worktime count.
		var incomes = new JsonObject();
		var deductions = new JsonObject();
		var worktime = new JsonObject();

		// Base salary of the period: the sum of the basic salary lines.
		var basicSalary = d.Earnings.Where(x => x.Concept == PayrollConcept.Basic).Sum(x => x.Amount);

		// Concepts without a case here, including Basic, Severance and SeveranceInterest,
		// add no line in this loop. Basic salary only feeds nperiodbasesalary, and severance is
		// handled after the loop.
		foreach (var e in d.Earnings)
		{
			// Each case ends in continue, which moves the foreach to its next line. Concepts with
			// no case simply reach the end of the loop body.
			switch (e.Concept)
			{
				case PayrollConcept.Transport:
					AddIncome(new JsonObject { ["wincomecode"] = "Transporte", ["nauxiliotransporte"] = N(e.Amount) });
					continue;
				case PayrollConcept.ApprenticeSupport:
					AddIncome(new JsonObject
					{
						["wincomecode"] = "ApoyoSost",
						["namount"] = N(e.Amount)
					});
					continue;
				case PayrollConcept.Commission:
					AddIncome(new JsonObject { ["wincomecode"] = "Comision", ["namount"] = N(e.Amount) });
					continue;
				case PayrollConcept.SalaryBonus:
					// Salary and non-salary bonuses share the code "Bonificacion" and are told
					// apart only by which of the two amount fields is non-zero.
					AddIncome(new JsonObject { ["wincomecode"] = "Bonificacion", ["nbonificacions"] = N(e.Amount), ["nbonificacionns"] = 0m });
					continue;
				case PayrollConcept.NonSalaryBonus:
					AddIncome(new JsonObject { ["wincomecode"] = "Bonificacion", ["nbonificacions"] = 0m, ["nbonificacionns"] = N(e.Amount) });
					continue;
				case PayrollConcept.Premium:
					AddIncome(new JsonObject { ["wincomecode"] = "Primas", ["namount"] = N(e.Amount), ["nquantity"] = N(e.Quantity), ["npagons"] = 0m });
					continue;
				case PayrollConcept.Indemnity:
					AddIncome(new JsonObject { ["wincomecode"] = "Indemnizacion", ["namount"] = N(e.Amount) });
					continue;
				case PayrollConcept.Vacation:
					AddIncome(new JsonObject { ["wincomecode"] = "VacacionesComunes", ["tsince"] = D(e.From), ["tuntil"] = D(e.To), ["nquantity"] = N(e.Quantity), ["namount"] = N(e.Amount) });
					continue;
				case PayrollConcept.VacationCompensated:
					AddIncome(new JsonObject { ["wincomecode"] = "VacacionesCompensadas", ["nquantity"] = N(e.Quantity), ["namount"] = N(e.Amount) });
					continue;
				case PayrollConcept.SickLeave:
				case PayrollConcept.WorkAccident:
					// Both concepts share "Incapacidad"; stipo is "1" for sick leave and "3" for a
					// work accident.
					AddIncome(new JsonObject
					{
						["wincomecode"] = "Incapacidad",
						["stipo"] = e.Concept == PayrollConcept.SickLeave ? "1" : "3",
						["namount"] = N(e.Amount),
						["nquantity"] = N(e.Quantity),
						["tsince"] = D(e.From),
						["tuntil"] = D(e.To)
					});
					continue;
				case PayrollConcept.Maternity:
				case PayrollConcept.Paternity:
				case PayrollConcept.PaidLeave:
					// Maternity and paternity share "LicenciaMP", while paid leave is sent as
					// "LicenciaR".
					AddIncome(new JsonObject
					{
						["wincomecode"] = e.Concept == PayrollConcept.PaidLeave ? "LicenciaR" : "LicenciaMP",
						["tsince"] = D(e.From),
						["tuntil"] = D(e.To),
						["nquantity"] = N(e.Quantity),
						["namount"] = N(e.Amount)
					});
					continue;
				case PayrollConcept.ExtraDay:
				case PayrollConcept.ExtraNight:
				case PayrollConcept.NightSurcharge:
				case PayrollConcept.SundaySurcharge:
				case PayrollConcept.SundayExtraDay:
				case PayrollConcept.SundayExtraNight:
				case PayrollConcept.SundayNightSurcharge:
					// Overtime and surcharges go to the work-time details, keyed by position.
					var (code, rate) = e.Concept switch
					{
						PayrollConcept.ExtraDay => ("HED", 25m),
						PayrollConcept.ExtraNight => ("HEN", 75m),
						PayrollConcept.NightSurcharge => ("HRN", 35m),
						PayrollConcept.SundaySurcharge => ("HRDDF", 75m),
						PayrollConcept.SundayExtraDay => ("HEDDF", 100m),
						PayrollConcept.SundayExtraNight => ("HENDF", 150m),
						_ => ("HRNDF", 110m)
					};
					// The key is the count before insertion, so the first overtime line is "0" and
					// the second "1". nratedelta is a fixed constant per code, not read from the
					// line, and the dates are always null.
					worktime[worktime.Count.ToString(Inv)] = new JsonObject
					{
						["wworktimecode"] = code,
						["npaid"] = N(e.Amount),
						["nratedelta"] = rate,
						["nquantity"] = N(e.Quantity),
						["tsince"] = null,
						["tuntil"] = null
					};
					continue;
			}
		}

		// Severance interest is part of the severance line itself, one line only.
		var severance = Total(PayrollConcept.Severance);
		var severanceInterest = Total(PayrollConcept.SeveranceInterest);
		// Example: severance 1,000,000 and interest 120,000 give one "Cesantias" line with both
		// amounts. If the sum is 0 or less, no line is added. Because this runs after the loop,
		// its key follows every earning added there.
		if (severance + severanceInterest > 0)
			AddIncome(new JsonObject
			{
				["wincomecode"] = "Cesantias",
				["namount"] = N(severance),
				["npercentage"] = 12m,
				["npagointereses"] = N(severanceInterest)
			});

		// Unlike earnings, every deduction line yields exactly one entry, since unlisted concepts
		// become "OtraDeduccion". Health and pension always send a fixed percentage of 4, whatever
		// the amount.
		foreach (var de in d.Deductions)
			switch (de.Concept)
			{
				case PayrollConcept.Health:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "Salud", ["namount"] = N(de.Amount), ["npercentage"] = 4m });
					break;
				case PayrollConcept.Pension:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "FondoPension", ["namount"] = N(de.Amount), ["npercentage"] = 4m });
					break;
				case PayrollConcept.Solidarity:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "FondoSP", ["npercentage"] = 1m, ["ndeduccionsp"] = N(de.Amount), ["nporcentajesub"] = 0m, ["ndeduccionsub"] = 0m });
					break;
				case PayrollConcept.Withholding:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "RetencionFuente", ["namount"] = N(de.Amount) });
					break;
				case PayrollConcept.Advance:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "Anticipo", ["namount"] = N(de.Amount) });
					break;
				case PayrollConcept.Loan:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "Libranza", ["namount"] = N(de.Amount), ["sdescription"] = "Préstamo" });
					break;
				case PayrollConcept.VoluntaryPension:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "PensionVoluntaria", ["namount"] = N(de.Amount) });
					break;
				default:
					AddDeduction(new JsonObject { ["wdeductioncode"] = "OtraDeduccion", ["namount"] = N(de.Amount) });
					break;
			}

		// The document is keyed by its own number.
		var key = d.Number.ToLowerInvariant();

		// Totals, net and days worked come from d and are only rounded; they are not recomputed
		// from the lines built above.
		var payroll = new JsonObject
		{
			["xnote"] = null,
			["sreference"] = d.Number,
			["sprefix"] = d.Prefix,
			["ssuffix"] = d.Consecutive.ToString(Inv),
			["ndaysworked"] = N(d.DaysWorked),
			["ntotalincomes"] = N(d.TotalEarnings),
			["ntotaldeductions"] = N(d.TotalDeductions),
			["npayable"] = N(d.Net),
			["nperiodbasesalary"] = N(basicSalary),
			["aincomes"] = incomes,
			["adeductions"] = deductions,
			["aworktimedetails"] = worktime
		};

		var docType = DocType(w.DocumentType);

		// A null worker address falls back to the employer's street. Contract types 1–4 map to
		// codes and any other value to "pp". The account type is sent uppercase, and only when an
		// account number exists. Payment dates are joined with commas, so an empty list gives "".
		var worker = new JsonObject
		{
			["wdoctype"] = docType,
			["sdocid"] = w.DocumentNumber,
			["sworkercode"] = null,
			["spersonnamefirst"] = firstName,
			["lpersonnamesothers"] = secondName,
			["spersonsurname"] = surname,
			["lpersonsurnameothers"] = secondSurname,
			["jcontact"] = new JsonObject
			{
				["semail"] = w.Email,
				["jaddress"] = new JsonObject
				{
					["sstreet"] = w.Address ?? d.Employer.Address,
					["sstatecode"] = w.DepartmentCode,
					["scitycode"] = w.TownCode,
					["wcountrycode"] = "CO"
				}
			},
			["apayrollinfo"] = new JsonObject
			{
				[key] = payroll
			},
			["acontract"] = new JsonObject
			{
				["0"] = new JsonObject
				{
					["tcontractsince"] = D(d.HireDate),
					["wpayrollperiod"] = "m",
					["nsalarybase"] = N(w.Salary),
					["wcontracttype"] = w.ContractType switch
					{
						1 => "tf",
						2 => "ti",
						3 => "ol",
						4 => "ap",
						_ => "pp"
					},
					["wdianemployeetype"] = w.WorkerType,
					["wdianemployeesubtype"] = w.WorkerSubtype,
					["baltoriesgopension"] = w.HighRiskPension,
					["bsalariointegral"] = w.IntegralSalary
				}
			},
			["apaymentinfo"] = new JsonObject
			{
				["0"] = new JsonObject
				{
					["spaymentform"] = "1",
					["spaymentmethod"] = d.PaymentMeansCode,
					["sbankname"] = w.Bank,
					["sbankaccounttype"] = w.AccountNumber is null ? null : w.AccountType?.ToUpperInvariant(),
					["sbankaccountno"] = w.AccountNumber,
					["lpaymentdates"] = string.Join(",", d.PaymentDates.Select(p => p.ToString("yyyy-MM-dd", Inv)))
				}
			}
		};

		// Any environment other than Production is sent as "test". The issue time is local and cut
		// to the minute.
		var root = new JsonObject
		{
			["wenvironment"] = d.Environment == FiscalEnvironment.Production ? "prod" : "test",
			["tcalculatedsince"] = D(d.PeriodFrom),
			["tcalculateduntil"] = D(d.PeriodTo),
			["tissued"] = d.IssuedLocal.ToString("yyyy-MM-ddTHH:mm", Inv)
		};
		// The employer is always sent with document type "NIT" and country "CO".
		root["jemployer"] = new JsonObject
		{
			["sbusinessname"] = d.Employer.Name,
			["wdoctype"] = "NIT",
			["sdocid"] = d.Employer.Nit,
			["jcontact"] = new JsonObject
			{
				["jaddress"] = new JsonObject
				{
					["wcountrycode"] = "CO",
					["sstatecode"] = d.Employer.DepartmentCode,
					["scitycode"] = d.Employer.TownCode,
					["sstreet"] = d.Employer.Address
				}
			}
		};
		// Keyed "{type}_{nit}_{name}_{surname}_{number}", lowercase.
		root["aworkers"] = new JsonObject
		{
			[$"{docType}_{d.Employer.Nit}_{firstName}_{surname}_{key}".ToLowerInvariant()] = worker
		};

		// An adjustment is sent as NominaIndividualDeAjuste and points at the document it adjusts.
		if (d.Kind == PayrollDocumentKind.Adjustment && d.Reference is { } src)
		{
			// Reached only for an adjustment that has a Reference; an adjustment without one is
			// sent like an ordinary document.
			root["sdoctype"] = "NominaIndividualDeAjuste";
			// Delete maps to "delete" and every other adjustment type to "update". The base
			// document's date is the date part of its UTC issue time.
			root["jbasedocument"] = new JsonObject
			{
				["waction"] = d.Adjustment == PayrollAdjustmentType.Delete ? "delete" : "update",
				["sreference"] = src.Number,
				["shash"] = src.Cune,
				["tissuedate"] = src.IssuedUtc.ToString("yyyy-MM-dd", Inv)
			};
		}

		return root;

		// Keys come from the current count, so entries must only be added, never removed, or a key
		// would be reused.
		void AddIncome(JsonObject item) => incomes[incomes.Count.ToString(Inv)] = item;

		void AddDeduction(JsonObject item) => deductions[deductions.Count.ToString(Inv)] = item;

		// Sums the raw amounts of one concept across both lists; N rounds the result at the call
		// site.
		decimal Total(PayrollConcept concept) =>
			d.Earnings.Concat(d.Deductions).Where(x => x.Concept == concept).Sum(x => x.Amount);

		static (string, string?) Split(string names)
		{
			// At most two parts: surplus spaces are trimmed away, and everything after the first
			// name stays in the second part.
			var p = names.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			return p.Length switch { 0 => ("", null), 1 => (p[0], null), _ => (p[0], p[1]) };
		}
	}
}
