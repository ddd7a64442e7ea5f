/*
 * Builds an employee's payslip in three forms (PDF bytes, a line-by-line print document, and an
 * email with the PDF attached) and produces the monthly PILA contribution file as fixed-width
 * Latin-1 text. It also maps novelty kinds to Spanish labels and deletes a novelty unless its
 * period is locked. Every public async method checks permissions first, with Begin or BeginRead,
 * before reading data. The three payslip outputs all go through PayslipAsync, which gathers the
 * run, its sheet line and the business details into one PayslipData. The PILA export checks every
 * needed entity code before writing anything, then appends employee lines and a header built from
 * their count and total using the N, A, Rate and Date field writers.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>
/// Administración de la nómina electrónica. Todo lo que paga plata del
/// negocio a su gente entra por aquí, por eso cada acción exige su permiso
/// fino (<c>payroll.*</c>).
/// </summary>
public sealed partial class PayrollService
{
    /// <summary>
    /// The employee name and lock flag are resolved by the caller. The kind is cast by numeric
    /// value from NoveltyKind to NoveltyType, so both enums must keep matching underlying values.
    /// </summary>
    private static NoveltyDto ToDto(PayrollNovelty n, string employee, bool locked) => new(
        n.Id, n.EmployeeId, employee, n.Year, n.Month, n.Half,
        (NoveltyType)n.Kind, NoveltyName(n.Kind), n.Quantity, n.Amount, n.From, n.To, n.PriorDays, n.Notes, locked);

    /// <summary>
    /// Any kind without its own case falls through to "Otro descuento". A new NoveltyKind that is
    /// not added here will therefore show as a discount.
    /// </summary>
    public static string NoveltyName(NoveltyKind k) => k switch
    {
        NoveltyKind.ExtraDay => "Horas extra diurnas",
        NoveltyKind.ExtraNight => "Horas extra nocturnas",
        NoveltyKind.NightSurcharge => "Recargo nocturno",
        NoveltyKind.SundaySurcharge => "Recargo dominical o festivo",
        NoveltyKind.SundayExtraDay => "Extra diurna dominical o festiva",
        NoveltyKind.SundayExtraNight => "Extra nocturna dominical o festiva",
        NoveltyKind.SundayNightSurcharge => "Recargo nocturno dominical o festivo",
        NoveltyKind.SickLeave => "Incapacidad por enfermedad",
        NoveltyKind.WorkAccident => "Incapacidad laboral",
        NoveltyKind.Maternity => "Licencia de maternidad",
        NoveltyKind.Paternity => "Licencia de paternidad",
        NoveltyKind.PaidLeave => "Licencia remunerada",
        NoveltyKind.UnpaidLeave => "Licencia no remunerada",
        NoveltyKind.Suspension => "Suspensión",
        NoveltyKind.Vacation => "Vacaciones",
        NoveltyKind.VacationCompensated => "Vacaciones en dinero",
        NoveltyKind.Commission => "Comisión",
        NoveltyKind.SalaryBonus => "Bonificación salarial",
        NoveltyKind.NonSalaryBonus => "Bonificación no salarial",
        NoveltyKind.Advance => "Anticipo",
        _ => "Otro descuento",
    };

    // ─── Novedades ───────────────────────────────────────────────

    public async Task DeleteNoveltyAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        // The permission check runs before the lookup, so a permission failure takes precedence
        // over not-found.
        Begin(actor, "payroll.employees");
        var novelty = await _data.FirstOrDefaultAsync(_data.Query<PayrollNovelty>().Where(n => n.Id == id), ct)
            ?? throw AppException.NotFound("novelty.not_found", "Novedad no encontrada.");
        // The novelty's half is converted with RunHalfOf before asking which employees are locked
        // for that year and month. If this employee is in the set, deletion is refused.
        if ((await LockedEmployeesAsync(novelty.Year, novelty.Month, RunHalfOf(novelty.Half), ct)).Contains(novelty.EmployeeId))
        {
            throw AppException.Conflict("novelty.locked", "La nómina de ese periodo ya está aprobada. Anúlela para cambiar las novedades.");
        }

        _data.Remove(novelty);
        await _uow.SaveChangesAsync(ct);
    }

    // ─── Comprobantes ────────────────────────────────────────────

    private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;
    /// <summary>
    /// "N0" rounds to whole units and uses the grouping separator of CountryFormat.Culture. For
    /// example, 1234567.6 prints as $ followed by 1234568, grouped in thousands.
    /// </summary>
    private static string Money(decimal v) => "$" + v.ToString("N0", Culture);

    /// <summary>
    /// The email is returned beside the data because PayslipData has no email field. The line is
    /// searched by LineId only within the sheet built for this run; a line id from another run
    /// gives NotFound.
    /// </summary>
    private async Task<(PayslipData Data, string? Email)> PayslipAsync(Guid runId, Guid lineId, CancellationToken ct)
    {
        var run = await RequireRunAsync(runId, ct);
        var sheet = await SheetAsync(run, ct);
        var line = sheet.Lines.FirstOrDefault(l => l.LineId == lineId)
            ?? throw AppException.NotFound("payroll.line", "Empleado no encontrado en esta nómina.");
        var business = await _reference.BusinessAsync(ct);

        var digits = TaxIds.Digits(business.TaxId);
        // When the tax id has no digits the NIT text is null, and the print layout then skips that
        // line.
        var taxId = digits is { Length: > 0 } ? $"NIT {digits}-{TaxIds.CheckDigit(digits)}" : null;
        // Paid time is converted to the business time zone before formatting as dd/MM/yyyy, then
        // followed by the payment number. It stays null for unpaid lines.
        var paidText = line.PaidUtc is { } paidUtc
            ? $"Pagado el {_clock.ToLocal(paidUtc, business.TimeZoneId):dd/MM/yyyy} · {line.PaymentNumber}"
            : null;
        // Runs of any other kind get the regular payroll payslip title.
        var title = run.Kind switch
        {
            PayrollRunKind.Termination => "Liquidación de contrato de trabajo",
            PayrollRunKind.Premium => "Comprobante de pago de prima de servicios",
            PayrollRunKind.Severance => "Liquidación de cesantías",
            PayrollRunKind.SeveranceInterest => "Comprobante de pago de intereses sobre cesantías",
            _ => "Comprobante de pago de nómina",
        };

        // Null address or city parts are dropped before joining, so both missing gives an empty
        // string. The footer uses the run notes only for termination runs that have notes; every
        // other run gets the standard receipt sentence.
        var data = new PayslipData(
            business.TradeName ?? business.Name,
            taxId,
            string.Join(" · ", new[] { business.Address, business.City }.Where(x => x is not null)),
            title,
            run.Number,
            sheet.Label,
            line.Employee,
            line.Document,
            line.Position,
            line.Salary,
            line.Days,
            line.PayMethod == Lanverex.Contracts.EmployeePayMethod.Cash ? "Efectivo" : "Transferencia",
            paidText,
            line.Concepts,
            line.Earnings,
            line.Deductions,
            line.Net,
            run.Kind == PayrollRunKind.Termination && run.Notes is not null
                ? run.Notes
                : "Recibí a satisfacción el valor neto de este comprobante.");
        return (data, line.Email);
    }

    public async Task<byte[]> PayslipPdfAsync(Actor actor, Guid runId, Guid lineId, CancellationToken ct = default)
    {
        BeginRead(actor, ["payroll.run", "payroll.pay"]);
        var renderer = _payslips;
        var (data, _) = await PayslipAsync(runId, lineId, ct);
        return renderer.Render(data);
    }

    public async Task<PrintDocumentDto> PayslipPrintAsync(Actor actor, Guid runId, Guid lineId, CancellationToken ct = default)
    {
        BeginRead(actor, ["payroll.run", "payroll.pay"]);
        var (data, _) = await PayslipAsync(runId, lineId, ct);

        // These local factories fill the PrintLine fields a kind does not use with fixed defaults.
        // Pair carries its right-hand text in a separate field from the left text.
        static PrintLine Text(string? text, PrintAlign align = PrintAlign.Left, bool bold = false)
            => new(PrintLineKind.Text, text, align, bold, false, null, null);
        static PrintLine Pair(string? left, string? right, bool bold = false, bool large = false)
            => new(PrintLineKind.Pair, left, PrintAlign.Left, bold, large, right, null);
        static PrintLine Plain(PrintLineKind kind)
            => new(kind, null, PrintAlign.Left, false, false, null, null);

        var lines = new List<PrintLine> { Text(data.Business, PrintAlign.Center, bold: true) };
        if (data.TaxId is not null)
        {
            lines.Add(Text(data.TaxId, PrintAlign.Center));
        }

        lines.Add(Plain(PrintLineKind.Separator));
        lines.Add(Text(data.Title.ToUpperInvariant(), PrintAlign.Center, bold: true));
        lines.Add(Pair(data.Number, data.Period));
        lines.Add(Text(data.Employee, bold: true));
        lines.Add(Pair("Doc. " + data.Document, data.Position));
        lines.Add(Pair("Salario", Money(data.Salary)));
        lines.Add(Plain(PrintLineKind.Separator));

        lines.Add(Text("DEVENGADO", bold: true));
        // Totals are not summed here. "Total devengado" prints data.Earnings as computed for the
        // sheet, even if the listed concepts add up differently.
        foreach (var concept in data.Concepts.Where(c => !c.IsDeduction))
        {
            lines.Add(Pair(concept.Name, Money(concept.Amount)));
        }

        lines.Add(Pair("Total devengado", Money(data.Earnings), bold: true));

        // The whole deductions block, header and total included, is left out when no concept is a
        // deduction.
        if (data.Concepts.Any(c => c.IsDeduction))
        {
            lines.Add(Text("DEDUCCIONES", bold: true));
            foreach (var concept in data.Concepts.Where(c => c.IsDeduction))
            {
                lines.Add(Pair(concept.Name, Money(concept.Amount)));
            }

            lines.Add(Pair("Total deducciones", Money(data.Deductions), bold: true));
        }

        lines.Add(Plain(PrintLineKind.Separator));
        lines.Add(Pair("NETO A PAGAR", Money(data.Net), bold: true, large: true));
        if (data.PaidText is not null)
        {
            lines.Add(Text(data.PaidText, PrintAlign.Center));
        }

        // The blank feeds, signature rule and final cut close the slip in a fixed order.
        lines.Add(Plain(PrintLineKind.Feed));
        lines.Add(Text(data.Footer, PrintAlign.Center));
        lines.Add(Plain(PrintLineKind.Feed));
        lines.Add(Text("______________________________", PrintAlign.Center));
        lines.Add(Text("Firma del empleado", PrintAlign.Center));
        lines.Add(Plain(PrintLineKind.Cut));

        // The document name joins the title and run number, for example the payslip title followed
        // by the run number.
        return new PrintDocumentDto(data.Title + " " + data.Number, lines, false);
    }

    public async Task EmailPayslipAsync(Actor actor, Guid runId, Guid lineId, CancellationToken ct = default)
    {
        BeginRead(actor, ["payroll.run", "payroll.pay"]);
        var (data, email) = await PayslipAsync(runId, lineId, ct);
        // The email is checked before the PDF is rendered, so employees without an email cause no
        // rendering work.
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new AppException(AppErrorKind.Validation, "payroll.no_email", data.Employee + " no tiene correo en su ficha.");
        }

        var pdf = _payslips.Render(data);
        // Employee, title, period and business text are HTML-encoded. The Money output is inserted
        // as is.
        var html = $"<p>Hola, {WebUtility.HtmlEncode(data.Employee)}:</p><p>Adjuntamos su {WebUtility.HtmlEncode(data.Title.ToLowerInvariant())} de {WebUtility.HtmlEncode(data.Period)}. Neto: <b>{Money(data.Net)}</b>.</p><p>{WebUtility.HtmlEncode(data.Business)}</p>";
        await _messaging.SendEmailAsync(
            email,
            data.Title + " · " + data.Period,
            html,
            [new OutgoingAttachment(data.Number + "-" + data.Document + ".pdf", "application/pdf", pdf)],
            ct);
        // SaveChangesAsync runs only after the send returns, so a send that throws ends the method
        // before anything is saved.
        Audit(actor, "payroll.payslip_email", $"{data.Number} {data.Employee} → {email}");
        await _uow.SaveChangesAsync(ct);
    }

    // ─── Planilla PILA ───────────────────────────────────────────

    public async Task<byte[]> PilaFileAsync(Actor actor, int year, int month, CancellationToken ct = default)
    {
        BeginRead(actor, ["payroll.run", "payroll.pay"]);
        var settings = await EnsureSetupAsync(ct);
        var rows = await MonthContributionsAsync(year, month, ct);
        // A month with no contribution rows stops the export before any business or entity data is
        // read.
        if (rows.Count == 0)
        {
            throw AppException.Conflict("pila.empty", "No hay nóminas aprobadas en ese mes.");
        }

        var business = await _reference.BusinessAsync(ct);
        var nit = TaxIds.Digits(business.TaxId);
        // The NIT digits are required because the header writes them and derives the check digit
        // from them.
        if (string.IsNullOrEmpty(nit))
        {
            throw new AppException(AppErrorKind.Validation, "pila.nit", "Falta el NIT del negocio (Configuración › Datos del negocio).");
        }

        var entities = (await _data.ListAsync(_data.Query<SocialSecurityEntity>(), ct)).ToDictionary(e => e.Id);

        // A null id, an id missing from the dictionary, or an entity without a PilaCode all give
        // "". That is why every check below tests only the length.
        string Code(Guid? entityId) =>
            entityId is { } key && entities.TryGetValue(key, out var entity) ? entity.PilaCode?.Trim() ?? "" : "";

        var arl = Code(settings.ArlId);
        var familyFund = Code(settings.FamilyFundId);
        var missing = new List<string>();
        // All missing codes are collected first, so the user sees them together instead of one per
        // attempt.
        if (arl.Length == 0)
        {
            missing.Add("el código PILA de la ARL");
        }

        if (familyFund.Length == 0)
        {
            missing.Add("el código PILA de la caja de compensación");
        }

        foreach (var row in rows)
        {
            if (Code(row.Employee.EpsId).Length == 0)
            {
                missing.Add("el código PILA de la EPS de " + row.Employee.FullName);
            }

            // A pension fund code is demanded only for employees with a positive employer pension
            // amount.
            if (row.EmployerPension > 0m && Code(row.Employee.PensionFundId).Length == 0)
            {
                missing.Add("el código PILA del fondo de pensión de " + row.Employee.FullName);
            }
        }

        if (missing.Count > 0)
        {
            // Duplicate entries are removed and at most six are listed, which keeps the message
            // short for large payrolls.
            throw new AppException(AppErrorKind.Validation, "pila.codes",
                "Para generar la planilla falta " + string.Join(", ", missing.Distinct().Take(6)) + ". Complételo en Nómina › Ajustes de nómina › Entidades.");
        }

        // AddMonths rolls over the year, so month 12 of year Y becomes month 1 of Y+1 for the
        // second period field.
        var next = new DateOnly(year, month, 1).AddMonths(1);
        var lines = new List<string>();
        var sequence = 0;
        var total = 0m;
        foreach (var row in rows)
        {
            // The pre-increment numbers employees from 1 upward. Each PilaLine amount is summed
            // into the header total.
            var (text, amount) = PilaLine(++sequence, row, year, month, settings,
                Code(row.Employee.EpsId), Code(row.Employee.PensionFundId), familyFund, arl, business.TownCode);
            total += amount;
            lines.Add(text);
        }

        // The header is built after the lines because it needs rows.Count and the summed total.
        // Each call writes a fixed-width field, so field order and widths define the layout.
        var header = new StringBuilder();
        N(header, 1, 2);
        N(header, 1, 1);
        N(header, 1, 4);
        A(header, business.Name, 200);
        A(header, "NI", 2);
        A(header, nit, 16);
        N(header, TaxIds.CheckDigit(nit), 1);
        A(header, "E", 1);
        A(header, "", 10);
        A(header, "", 10);
        A(header, "U", 1);
        A(header, "", 10);
        A(header, "", 40);
        A(header, arl, 6);
        A(header, $"{year:0000}-{month:00}", 7);
        A(header, $"{next.Year:0000}-{next.Month:00}", 7);
        N(header, 0, 10);
        A(header, "", 10);
        N(header, rows.Count, 5);
        N(header, total, 12);
        N(header, 1, 2);
        N(header, 0, 2);

        // Lines are separated by CRLF, and the last line also ends with CRLF.
        var file = header + "\r\n" + string.Join("\r\n", lines) + "\r\n";
        Audit(actor, "payroll.pila", $"Planilla {PayrollPeriod.MonthName(month)} {year}: {rows.Count} cotizantes");
        await _uow.SaveChangesAsync(ct);
        return Encoding.Latin1.GetBytes(file);
    }

    /// <summary>
    /// Rounds up to the next multiple of 100, and zero or negative values give 0. For example,
    /// 12301 becomes 12400, while 12300 stays 12300.
    /// </summary>
    private static decimal Up100(decimal v) => v <= 0m ? 0m : Math.Ceiling(v / 100m) * 100m;

    /// <summary>
    /// Negative values become 0, and halves round away from zero. Short results are left-padded
    /// with zeros; long ones keep only the rightmost digits. For example, 2.5 at width 3 gives
    /// "003", and 123456 at width 4 gives "3456".
    /// </summary>
    private static void N(StringBuilder sb, decimal value, int length)
    {
        var digits = Math.Round(Math.Max(0m, value), 0, MidpointRounding.AwayFromZero).ToString("0", Inv);
        sb.Append(digits.Length <= length ? digits.PadLeft(length, '0') : digits[^length..]);
    }

    /// <summary>
    /// CR and LF become spaces so a field can never break a record line. The text is then cut or
    /// right-padded with spaces to the exact width.
    /// </summary>
    private static void A(StringBuilder sb, string? value, int length)
    {
        var text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
        sb.Append(text.Length > length ? text[..length] : text.PadRight(length, ' '));
    }

    /// <summary>
    /// Width 9 uses seven decimals and other widths five, so 0.04 gives "0.0400000" or "0.04000".
    /// The text is left-padded with zeros and then cut to the width, which drops trailing digits
    /// when the integer part is longer.
    /// </summary>
    private static void Rate(StringBuilder sb, decimal rate, int length)
        => sb.Append(rate.ToString(length == 9 ? "0.0000000" : "0.00000", Inv).PadLeft(length, '0')[..length]);

    /// <summary>
    /// Maps the numeric document code to a two-letter PILA type. Any code not listed is written as
    /// "CC".
    /// </summary>
    private static string PilaDocType(int dian) => dian switch
    {
        13 => "CC",
        22 => "CE",
        12 => "TI",
        41 => "PA",
        11 => "RC",
        47 => "PE",
        48 => "PT",
        _ => "CC",
    };

    /// <summary>
    /// A null date writes 10 spaces. Otherwise yyyy-MM-dd fills exactly the 10-character width.
    /// </summary>
    private static void Date(StringBuilder sb, DateOnly? d)
        => A(sb, d?.ToString("yyyy-MM-dd", Inv), 10);
}
