/*
 * Computes one employee's half-month payroll as a pure function. Regular clamps the period to the
 * hire and termination dates and turns absence novelties into paid or unpaid days. It pays the
 * remaining days as base salary, then adds hourly surcharges, money novelties, active recurring
 * items and the transport allowance as ConceptAmount lines. From the running totals it derives the
 * contribution base (IBC) and the employee's health, pension and solidarity deductions, plus
 * voluntary pension and Withholding only in the period that closes the month; PriorInMonth lets
 * the second half work on month totals. It ends with employer contributions and provisions, all
 * returned in a PayrollResult.
 */
namespace Lanverex.Domain.Payroll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Motor de liquidación quincenal. Función pura: misma entrada, mismo resultado.</summary>
    public static class PayrollCalculator
    {
        /// <summary>
        /// Colombian Spanish culture, so every amount, rate and quantity shown in a line
        /// description uses its group and decimal separators.
        /// </summary>
        static readonly System.Globalization.CultureInfo Co = System.Globalization.CultureInfo.GetCultureInfo("es-CO");

        /// <summary>
        /// Formats money as a dollar sign plus the PayrollLaw.Peso value with no decimals, e.g.
        /// 1234567 shows as $1.234.567.
        /// </summary>
        static string M(decimal v) => "$" + PayrollLaw.Peso(v).ToString("N0", Co);

        /// <summary>
        /// Formats a fraction as a percent with at most two decimals: 0.04 gives "4 %", 0.015 gives
        /// "1,5 %".
        /// </summary>
        static string P(decimal rate) => (rate * 100m).ToString("0.##", Co) + " %";

        /// <summary>Auxilio de transporte: salario mensual hasta dos veces el SMMLV.</summary>
        public static bool GetsTransport(Employee e, decimal minimumWage)
            => !e.IntegralSalary && e.Contract is not ContractType.Apprenticeship and not ContractType.Internship
               && e.Salary <= minimumWage * 2m;

        /// <summary>
        /// Apprentices and interns get ApprenticeSupport instead of Basic and skip employee
        /// deductions, withholding and provisions.
        /// </summary>
        static bool IsTrainee(Employee e)
            => e.Contract is ContractType.Apprenticeship or ContractType.Internship;

        /// <param name="prior">Lo ya afectado en el mes por quincenas anteriores (para que la
        /// segunda quincena calcule salud, pensión y retención sobre el total del mes).</param>
        public static PayrollResult? Regular(Employee e, PayrollPeriod period, PayrollRules rules,
            IReadOnlyList<PayrollNovelty> novelties, IReadOnlyList<EmployeeRecurringItem> recurring,
            PriorInMonth prior)
        {
            // Clamps the period to the employment window: the later of hire date and period start,
            // the earlier of termination and period end. If the window is empty, null is returned
            // and no lines exist.
            var from = e.HireDate > period.From ? e.HireDate : period.From;
            var to = e.TerminationDate is { } t && t < period.To ? t : period.To;
            if (to < from) return null;

            var lines = new List<ConceptAmount>();
            // Days use the 360-day count of PayrollLaw.Days360 and the daily rate is salary / 30,
            // so pay depends on counted days rather than the month's real length.
            int days = PayrollLaw.Days360(from, to);
            decimal daily = e.Salary / 30m;
            decimal mwDaily = rules.MinimumWage / 30m;

            // absenceDays holds every absence day taken off worked days; loggedDays holds only
            // unpaid ones, which later also reduce the days used for IBC limits and the vacation
            // provision.
            int absenceDays = 0, loggedDays = 0;
            decimal eps = 0, remunerated = 0; // lo que pagará la EPS / lo que sí cuenta como IBC

            // ---------------- Ausencias: kardex de incapacidades ----------------
            foreach (var n in novelties.Where(n => PayrollNovelty.IsAbsence(n.Kind))
                                       .OrderBy(n => n.From))
            {
                // Both dates of an absence are read without a null check, then clipped to the
                // clamped period.
                var f = n.From!.Value < from ? from : n.From!.Value;
                var until = n.To!.Value > to ? to : n.To!.Value;
                // Absences are processed by start date and capped at the days still free, so
                // overlapping absences are truncated and absence days never exceed the period
                // days.
                int d = Math.Min(PayrollLaw.Days360(f, until), days - absenceDays);
                // An absence outside the period, or one with no free days left, adds nothing.
                if (d <= 0) continue;
                absenceDays += d;
                string range = $"{f:dd/MM} al {until:dd/MM}";

                switch (n.Kind)
                {
                    case NoveltyKind.SickLeave:
                        {
                            decimal pay = 0;
                            // Sick pay is built day by day using the day's ordinal within the
                            // whole incapacity, with PriorDays carrying days paid in earlier
                            // periods. Days 1–90 pay two thirds of daily salary, days 91–180 half,
                            // never below the daily minimum wage, and later days nothing. Example:
                            // daily 100.000, PriorDays 88, d 4: 66.666,67 twice plus 50.000 twice,
                            // about 233.333, assuming the daily minimum wage is lower.
                            for (int i = n.PriorDays + 1; i <= n.PriorDays + d; i++)
                                pay += i <= 90 ? Math.Max(daily * 2m / 3m, mwDaily)
                                    : i <= 180 ? Math.Max(daily / 2m, mwDaily) : 0;
                            pay = PayrollLaw.Peso(pay);
                            // The label only states who bears the cost; the amount is the same
                            // either way. The employer days are mentioned only when the incapacity
                            // starts in this period.
                            string src = n.PriorDays == 0
                                ? (d <= 2 ? " (a cargo de la empresa)" : " (días 1 y 2 a cargo de la empresa, el resto de la EPS)")
                                : " (EPS)";
                            lines.Add(new ConceptAmount(PayrollConcept.SickLeave,
                                $"{d} días, {range}, al 66,67 %{src}", d, pay));
                            // eps gathers amounts paid by the health or risk entity and is later
                            // subtracted from the parafiscal base; remunerated gathers every paid
                            // absence and feeds the IBC, ARL base and provisions.
                            eps += pay; remunerated += pay;
                            break;
                        }
                    case NoveltyKind.WorkAccident:
                        {
                            decimal pay = PayrollLaw.Peso(daily * d);
                            lines.Add(new ConceptAmount(PayrollConcept.WorkAccident,
                                $"{d} días, {range}, al 100 % (ARL)", d, pay));
                            eps += pay; remunerated += pay;
                            break;
                        }
                    case NoveltyKind.Maternity:
                    case NoveltyKind.Paternity:
                        {
                            decimal pay = PayrollLaw.Peso(daily * d);
                            lines.Add(new ConceptAmount(n.Kind == NoveltyKind.Maternity
                                    ? PayrollConcept.Maternity : PayrollConcept.Paternity,
                                $"{d} días, {range} (EPS)", d, pay));
                            eps += pay; remunerated += pay;
                            break;
                        }
                    case NoveltyKind.PaidLeave:
                        {
                            decimal pay = PayrollLaw.Peso(daily * d);
                            lines.Add(new ConceptAmount(PayrollConcept.PaidLeave,
                                $"{d} días, {range}", d, pay));
                            remunerated += pay; // cuenta en prima, vacaciones, IBC
                            break;
                        }
                    case NoveltyKind.Vacation:
                        {
                            // Vacation pays business days only, counted on the Colombian holiday
                            // calendar with Saturdays optional, while the full d was already added
                            // to absenceDays, so the days it pays can be fewer than the worked
                            // days it removes. It is not added to eps.
                            int businessDays = ColombianHolidays.BusinessDays(f, until, rules.SaturdayIsWorkday);
                            decimal pay = PayrollLaw.Peso(daily * businessDays);
                            lines.Add(new ConceptAmount(PayrollConcept.Vacation,
                                $"{businessDays} días hábiles, {range}, × {M(daily)}", businessDays, pay));
                            remunerated += pay;
                            break;
                        }
                    default: // sin remuneración: descuenta
                        // Any other absence kind is unpaid: it removes worked days and, through
                        // loggedDays, pension days too.
                        loggedDays += d;
                        break;
                }
            }

            int workedDays = days - absenceDays;

            // ---------------- Salario base ----------------
            decimal pago = 0;
            if (workedDays > 0)
            {
                // Basic pay is inserted first; pago then accumulates every salary income that
                // forms the IBC.
                pago = PayrollLaw.Peso(daily * workedDays);
                lines.Insert(0, new ConceptAmount(
                    IsTrainee(e) ? PayrollConcept.ApprenticeSupport : PayrollConcept.Basic,
                    $"{workedDays} días × {M(daily)}", workedDays, pago));
            }

            // The hourly rate and Sunday surcharge are both taken for the period end date through
            // PayrollLaw.
            decimal hourly = e.Salary / PayrollLaw.MonthlyHours(to);
            decimal sundaySur = PayrollLaw.SundaySurcharge(to);

            // ---------------- Novedades por horas ----------------
            foreach (var grupo in novelties.Where(n => PayrollNovelty.IsHours(n.Kind)).GroupBy(n => n.Kind).OrderBy(g => g.Key))
            {
                // Hour novelties are summed per kind and paid once per kind as hourly × hours ×
                // factor; Sunday extras add the Sunday surcharge to the day or night overtime
                // factor, and the default arm treats any remaining hour kind as Sunday night
                // surcharge. Example: hourly 12.500, 4 h ExtraDay: 12.500 × 4 × 1,25 = 62.500.
                var (concept, factor) = grupo.Key switch
                {
                    NoveltyKind.ExtraDay => (PayrollConcept.ExtraDay, 1.25m),
                    NoveltyKind.ExtraNight => (PayrollConcept.ExtraNight, 1.75m),
                    NoveltyKind.NightSurcharge => (PayrollConcept.NightSurcharge, PayrollLaw.NightSurcharge),
                    NoveltyKind.SundaySurcharge => (PayrollConcept.SundaySurcharge, sundaySur),
                    NoveltyKind.SundayExtraDay => (PayrollConcept.SundayExtraDay, 1.25m + sundaySur),
                    NoveltyKind.SundayExtraNight => (PayrollConcept.SundayExtraNight, 1.75m + sundaySur),
                    _ => (PayrollConcept.SundayNightSurcharge, PayrollLaw.NightSurcharge + sundaySur),
                };
                decimal qty = grupo.Sum(n => n.Quantity);
                decimal amt = PayrollLaw.Peso(hourly * qty * factor);
                lines.Add(new ConceptAmount(concept,
                    $"{qty.ToString("0.##", Co)} h × {M(hourly)} × {factor.ToString("0.##", Co)}", qty, amt));
                pago += amt;
            }

            // ---------------- Otros ingresos y descuentos ----------------
            decimal bonifNS = 0;
            // Collects the id and installment of each recurring item used, returned in the result.
            var recurringApplied = new List<(Guid Id, decimal Amount)>();

            foreach (var n in novelties.Where(n => n.Kind == NoveltyKind.VacationCompensated))
            {
                // Compensated vacation pays daily × days; it enters the lines and so the
                // withholding income, but not pago, so it stays out of the IBC and provisions.
                var amt = PayrollLaw.Peso(daily * n.Quantity);
                lines.Add(new ConceptAmount(PayrollConcept.VacationCompensated,
                    $"{n.Quantity.ToString("0.##", Co)} días × {M(daily)}", n.Quantity, amt));
            }

            foreach (var n in novelties.Where(n => PayrollNovelty.IsMoney(n.Kind)))
            {
                string note = n.Notes ?? "";
                // Commissions and salary bonuses join pago and the IBC, non-salary bonuses go to
                // bonifNS, and advances and other kinds only add a line.
                switch (n.Kind)
                {
                    case NoveltyKind.Commission:
                        lines.Add(new ConceptAmount(PayrollConcept.Commission, note, 0, n.Amount)); pago += n.Amount; break;
                    case NoveltyKind.SalaryBonus:
                        lines.Add(new ConceptAmount(PayrollConcept.SalaryBonus, note, 0, n.Amount)); pago += n.Amount; break;
                    case NoveltyKind.NonSalaryBonus:
                        lines.Add(new ConceptAmount(PayrollConcept.NonSalaryBonus, note, 0, n.Amount)); bonifNS += n.Amount; break;
                    case NoveltyKind.Advance:
                        lines.Add(new ConceptAmount(PayrollConcept.Advance, note, 0, n.Amount)); break;
                    default:
                        lines.Add(new ConceptAmount(PayrollConcept.OtherDeduction, note, 0, n.Amount)); break;
                }
            }

            foreach (var r in recurring.Where(r => r.IsActive))
            {
                decimal amt = r.Installment;
                // Only active items with a positive installment apply.
                if (amt <= 0) continue;
                // A loan note shows the balance after this installment: balance 500.000,
                // installment 100.000 shows $400.000.
                var (concept, note) = r.Kind switch
                {
                    RecurringKind.Loan => (PayrollConcept.Loan, $"{r.Description} (saldo después: {M(r.Balance - amt)})"),
                    RecurringKind.Garnishment => (PayrollConcept.Garnishment, r.Description),
                    RecurringKind.SalaryBonus => (PayrollConcept.SalaryBonus, r.Description),
                    RecurringKind.NonSalaryBonus => (PayrollConcept.NonSalaryBonus, r.Description),
                    _ => (PayrollConcept.OtherDeduction, r.Description),
                };
                // The recurring item id travels on its line.
                lines.Add(new ConceptAmount(concept, note, 0, amt, r.Id));
                if (r.Kind == RecurringKind.SalaryBonus) pago += amt;
                if (r.Kind == RecurringKind.NonSalaryBonus) bonifNS += amt;
                recurringApplied.Add((r.Id, amt));
            }

            // ---------------- Auxilio de transporte ----------------
            decimal transport = 0;
            if (GetsTransport(e, rules.MinimumWage) && workedDays > 0)
            {
                // Transport is prorated on worked days, so absences reduce it, and is placed at
                // position 1, right after basic pay. Example: allowance 200.000, 12 days: 200.000
                // / 30 × 12 = 80.000.
                transport = PayrollLaw.Peso(rules.TransportAllowance / 30m * workedDays);
                lines.Insert(1, new ConceptAmount(PayrollConcept.Transport,
                    $"{workedDays} días × {M(rules.TransportAllowance / 30m)}", workedDays, transport));
            }

            // ---------------- IBC de salud y pensión ----------------
            decimal ibcBase = pago + remunerated + bonifNS;
            // Non-salary bonuses enter the IBC only above NonSalaryCap times total pay including
            // them. If NonSalaryCap were 0,4: pay 2.000.000 and bonuses 1.500.000 give 3.500.000,
            // limit 1.400.000, so 100.000 enters.
            decimal bonifMax = Math.Max(0, bonifNS - PayrollLaw.NonSalaryCap * ibcBase);
            decimal ibc = pago + remunerated + bonifMax;
            // For integral salary only IntegralContributionShare of the amount is a base.
            if (e.IntegralSalary) ibc *= PayrollLaw.IntegralContributionShare;

            int forPension = days - loggedDays;
            // forPension excludes unpaid days; the IBC is held between one minimum wage and
            // MaxIbcSmmlv minimum wages, both prorated to those days.
            ibc = Math.Max(ibc, rules.MinimumWage * forPension / 30m);               // piso: SMMLV
            ibc = Math.Min(ibc, rules.MinimumWage * PayrollLaw.MaxIbcSmmlv * forPension / 30m);          // techo: 25 SMMLV
            // With no pension days the prorated limits are zero or negative, so the IBC is forced
            // to zero.
            if (forPension <= 0) ibc = 0;

            ibc = PayrollLaw.Peso(ibc);

            bool trainee = IsTrainee(e);
            decimal health = 0, pension = 0, solidarity = 0;
            // Trainees and a zero IBC get no employee contributions; pensioners pay health but no
            // pension or solidarity.
            if (!trainee && ibc > 0)
            {
                health = PayrollLaw.Peso(ibc * PayrollLaw.EmployeeHealth);
                lines.Add(new ConceptAmount(PayrollConcept.Health, $"{P(PayrollLaw.EmployeeHealth)} de {M(ibc)}", 0, health));

                if (!e.Pensioner)
                {
                    pension = PayrollLaw.Peso(ibc * PayrollLaw.EmployeePension);
                    lines.Add(new ConceptAmount(PayrollConcept.Pension, $"{P(PayrollLaw.EmployeePension)} de {M(ibc)}", 0, pension));

                    // Fondo de solidaridad sobre el ingreso base del MES.
                    decimal monthIbc = period.Half switch
                    {
                        1 => ibc * 30m / Math.Max(1, days),
                        2 => prior.Ibc + ibc,
                        _ => ibc * 30m / Math.Max(1, days),
                    };
                    // The solidarity rate uses the monthly IBC in minimum wages: the first half
                    // projects its IBC to 30 days (15 days at 5.000.000 becomes 10.000.000), the
                    // second adds prior.Ibc.
                    decimal rate = PayrollLaw.SolidarityRate(monthIbc / rules.MinimumWage);
                    if (rate > 0)
                    {
                        // The second half computes solidarity on the whole month and subtracts
                        // what the first half withheld, clamped at zero; otherwise only this
                        // half's IBC is used.
                        solidarity = period.Half == 2
                            ? PayrollLaw.Peso(monthIbc * rate) - prior.Solidarity
                            : PayrollLaw.Peso(ibc * rate);
                        solidarity = Math.Max(0, solidarity);
                        if (solidarity > 0)
                            lines.Add(new ConceptAmount(PayrollConcept.Solidarity,
                                $"{P(rate)} de {M(period.Half == 2 ? monthIbc : ibc)}", 0, solidarity));
                        else solidarity = 0;
                    }
                }
            }

            // ---------------- Aporte voluntario a pensión ----------------
            decimal voluntary = 0;
            // The full monthly voluntary contribution is deducted once, in the period that closes
            // the month.
            if (period.ClosesMonth && e.VoluntaryContribution > 0)
            {
                voluntary = e.VoluntaryContribution;
                lines.Add(new ConceptAmount(PayrollConcept.VoluntaryPension, "Aporte mensual autorizado", 0, voluntary));
            }

            // ---------------- Retención en la fuente (Art. 383 E.T.) ----------------
            decimal income = lines.Where(c => !PayrollConcepts.IsDeduction(c.Concept)).Sum(c => c.Amount);
            // At month close, the tax uses every non-deduction line (transport and non-salary
            // items included) plus prior income, with month-to-date contributions. Tax already
            // withheld this month is subtracted, and a non-positive remainder adds no line.
            if (period.ClosesMonth && !trainee)
            {
                var (total, detail) = Withholding(e,
                    income + prior.LaborIncome,
                    health + pension + prior.Mandatory,
                    solidarity + prior.Solidarity,
                    voluntary,
                    rules.Uvt);
                decimal due = Math.Max(0, total - prior.Withholding);
                if (due > 0)
                    lines.Add(new ConceptAmount(PayrollConcept.Withholding, detail, 0, due));
            }

            // ---------------- Aportes del empleador ----------------
            bool noParafiscals = rules.ExemptFromParafiscals && e.Salary < rules.MinimumWage * 10;
            // The parafiscal base removes entity-paid absence amounts from the IBC, scaled by the
            // integral share and floored at zero. noParafiscals (exempt employer and salary below
            // ten minimum wages) skips employer health, ICBF and SENA.
            decimal ibcParafiscal = PayrollLaw.Peso(Math.Max(0, ibc - eps * (e.IntegralSalary ? PayrollLaw.IntegralContributionShare : 1)));

            decimal arlBase = 0;
            if (workedDays > 0)
            {
                // The ARL base excludes all paid absences but is floored at the minimum wage for
                // worked days; with none worked it stays zero, and so does ARL.
                arlBase = PayrollLaw.Peso(Math.Max(Math.Max(0, ibc - remunerated * (e.IntegralSalary ? PayrollLaw.IntegralContributionShare : 1)),
                                           rules.MinimumWage * workedDays / 30m));
            }

            decimal healthEmployer = 0, pensionEmployer = 0, compensation = 0, icbf = 0, sena = 0;
            decimal arl = PayrollLaw.Peso(arlBase * PayrollLaw.ArlRate(e.RiskClass));
            // Apprentices pay only apprentice health plus ARL, and interns only ARL. Other
            // employees pay health unless exempt, pension plus ten points for high-risk work
            // unless pensioners, the family fund always, and ICBF and SENA unless exempt.
            if (e.Contract == ContractType.Apprenticeship)
            {
                healthEmployer = PayrollLaw.Peso(ibc * PayrollLaw.ApprenticeHealth);
            }
            else if (!trainee)
            {
                if (!noParafiscals)
                {
                    healthEmployer = PayrollLaw.Peso(ibc * PayrollLaw.EmployerHealth);
                }
                if (!e.Pensioner)
                {
                    pensionEmployer = PayrollLaw.Peso(ibc * (PayrollLaw.EmployerPension + (e.HighRiskPension ? 0.10m : 0)));
                }
                compensation = PayrollLaw.Peso(ibcParafiscal * PayrollLaw.FamilyFund);
                if (!noParafiscals)
                {
                    icbf = PayrollLaw.Peso(ibcParafiscal * PayrollLaw.Icbf);
                    sena = PayrollLaw.Peso(ibcParafiscal * PayrollLaw.Sena);
                }
            }

            // ---------------- Provisiones del empleador ----------------
            decimal prov = 0, cesantias = 0, interesesCes = 0, vacaciones = 0;
            if (!trainee)
            {
                // Premium and severance use salary, paid absences and transport and are skipped
                // for integral salary; severance interest applies its rate to this period's
                // severance.
                decimal totalIncome = pago + remunerated + transport;
                if (!e.IntegralSalary)
                {
                    prov = PayrollLaw.Peso(totalIncome * PayrollLaw.PremiumRate);       // 8,33 % de prima
                    cesantias = PayrollLaw.Peso(totalIncome * PayrollLaw.SeveranceRate);  // 8,33 % de cesantías
                    interesesCes = PayrollLaw.Peso(cesantias * PayrollLaw.SeveranceInterestYearly);   // 1 %/mes
                }
                // Vacation provision uses pension days, so unpaid days reduce it, and it also
                // applies to integral salary.
                vacaciones = PayrollLaw.Peso(daily * forPension * PayrollLaw.VacationRate);
            }

            return new PayrollResult(days, lines, ibc, healthEmployer, pensionEmployer, arl, compensation, icbf, sena,
                prov, cesantias, interesesCes, vacaciones, recurringApplied);
        }

        /// <summary>Retención en la fuente según el Art. 383 del ET.</summary>
        public static (decimal Amount, string Detail) Withholding(Employee e, decimal income,
            decimal mandatory, decimal solidarity, decimal voluntary, decimal uvt)
        {
            // Income less mandatory contributions and solidarity, floored at zero, is the starting
            // base.
            decimal otherIncome = Math.Max(0, income - mandatory - solidarity);
            // Exempt items: a dependents share of gross income, housing interest and prepaid
            // health, each capped in UVT.
            decimal exempt = (e.HasDependents ? Math.Min(income * PayrollLaw.DependentsShare, PayrollLaw.DependentsCapUvt * uvt) : 0)
                + Math.Min(e.HousingInterest, PayrollLaw.HousingInterestCapUvt * uvt)
                + Math.Min(e.PrepaidHealth, PayrollLaw.PrepaidHealthCapUvt * uvt);
            // Voluntary contributions count only up to a share of income and a monthly UVT cap.
            decimal voluntaryUsed = Math.Min(voluntary, Math.Min(income * PayrollLaw.VoluntaryShare, PayrollLaw.VoluntaryCapUvtMonthly * uvt));
            // The exempt-share reduction applies to what is left after those items, capped monthly
            // in UVT.
            decimal reduction = Math.Min(Math.Max(0, otherIncome - exempt - voluntaryUsed) * PayrollLaw.ExemptShare, PayrollLaw.ExemptCapUvtMonthly * uvt);
            // All benefits together are capped by a share of the base and a monthly UVT cap.
            decimal deductions = Math.Min(exempt + voluntaryUsed + reduction, Math.Min(otherIncome * PayrollLaw.BenefitsShare, PayrollLaw.BenefitsCapUvtMonthly * uvt));
            decimal net = Math.Max(0, otherIncome - deductions);
            // The base in UVT (8.000.000 at UVT 50.000 is 160) goes through WithholdingUvt, back
            // to pesos, then through PayrollLaw.Thousand.
            decimal amount = PayrollLaw.Thousand(PayrollLaw.WithholdingUvt(net / uvt) * uvt);
            return (amount, $"Base gravable {M(net)} ({(net / uvt).ToString("0.##", Co)} UVT)");
        }
    }
}
