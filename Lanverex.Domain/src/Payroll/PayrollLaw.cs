using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>
/// 2026 Colombian labor parameters. MONETARY figures are parameters and live in Settings
/// (SMMLV, transport allowance, UVT, ARL class of the business, 42h workday).
/// LEGAL RATES below are fixed by law and apply to every employer.
/// </summary>
public static class PayrollLaw
{
    public const decimal EmployeeHealth = 0.04m;            // salud employee
    public const decimal EmployeePension = 0.04m;           // pensión employee
    public const decimal EmployerHealth = 0.085m;           // salud employer
    /// <summary>
    /// Together with EmployeePension this makes 12% + 4% = 16%.
    /// </summary>
    public const decimal EmployerPension = 0.12m;           // pensión employer  (16% total 2026 — Ley 2381/2024)
    public const decimal FamilyFund = 0.04m;                // Caja de Compensación
    public const decimal Icbf = 0.03m;
    public const decimal Sena = 0.02m;
    /// <summary>Apprentice in LECTIVA (school) phase: only salud counts — 12.5% of a SMMLV, EMPLOYER side.</summary>
    public const decimal ApprenticeHealth = 0.125m;
    // Provisions & social benefits (monthly accrual).
    public const decimal SeveranceRate = 0.0833m;  // cesantías: 1 month / 12
    /// <summary>
    /// 0.0833 is 1/12 rounded, so 1,000,000 accrues 83,300 rather than 83,333.
    /// </summary>
    public const decimal PremiumRate = 0.0833m;   // prima: 15 days of the half-year
    /// <summary>
    /// 0.0417 is 15 of 360 days (1/24) rounded.
    /// </summary>
    public const decimal VacationRate = 0.0417m;  // vacaciones: 15 working days a year
    public const decimal SeveranceInterestYearly = 0.12m;
    /// <summary>
    /// Multiplier of the SMMLV.
    /// </summary>
    public const decimal IntegralMinimumSmmlv = 13m;           // salario integral floor (Art. 132 CST)
    /// <summary>
    /// Only this share of an integral salary is the contribution base: 70% of 20,000,000 is
    /// 14,000,000.
    /// </summary>
    public const decimal IntegralContributionShare = 0.70m;    // the 70% that stands in for every provision
    /// <summary>
    /// The contribution base is capped at 25 SMMLV.
    /// </summary>
    public const decimal MaxIbcSmmlv = 25m;     // IBC tope
    public const decimal TransportAllowanceMaxSmmlv = 2m; // auxilio transporte no aplica si > 2 SMMLV
    public const decimal NonSalaryCap = 0.40m;  // bonificaciones no salariales exentas tope 40%
    public const decimal ExemptionMaxSmmlv = 10m; // 25% exenta no se suma cuando >= 10 SMMLV
    /// <summary>
    /// The surcharges are the part added on top of the ordinary hour. A daytime extra hour is paid
    /// at 1 + 0.25 = 1.25 times the hour.
    /// </summary>
    public const decimal ExtraDay = 0.25m;
    public const decimal ExtraNight = 0.75m;
    public const decimal NightSurcharge = 0.35m;

    /// <summary>ARL rate by risk class, 1 to 5.</summary>
    public static decimal ArlRate(int riskClass) => riskClass switch
    {
        1 => 0.00522m,
        2 => 0.01044m,
        3 => 0.02436m,
        4 => 0.04350m,
        5 => 0.06960m,
        _ => throw new DomainException("payroll.risk_class", "La clase de riesgo ARL va de 1 a 5.")
    };

    /// <summary>Sunday/holiday surcharge schedule, Art. 3 Ley 2466/2025 (every two years).</summary>
    public static decimal SundaySurcharge(DateOnly on) =>
        on < new DateOnly(2025, 7, 1) ? 0.75m
      : on < new DateOnly(2026, 7, 1) ? 0.80m
      : on < new DateOnly(2027, 7, 1) ? 0.90m
      : 1.00m;
    /// <summary>Withholding on salary (Art. 383 ET tables), after dependents/rent deductions. Returns UVT amount.</summary>
    public static decimal WithholdingUvt(decimal baseUvt) =>
        baseUvt <= 95 ? 0m
      : baseUvt <= 150 ? (baseUvt - 95m) * 0.19m
      : baseUvt <= 360 ? (baseUvt - 150m) * 0.28m + 10m
      : baseUvt <= 640 ? (baseUvt - 360m) * 0.33m + 69m
      : baseUvt <= 945 ? (baseUvt - 640m) * 0.35m + 162m
      : baseUvt <= 2300 ? (baseUvt - 945m) * 0.37m + 268m
      : (baseUvt - 2300m) * 0.39m + 770m;

    /// <summary>Weekly work hours by the 2026 schedule (Ley 2101/2021):
    /// 48h until 2023, 47h to July 2024, 46h to July 2025, 44h to July 2026, 42h from July 2026.
    /// Derived here so payroll is EXACT REGARDLESS of the stored parameter.</summary>
    public static int WeeklyHours(DateOnly on) =>
        on < new DateOnly(2023, 7, 15) ? 48
      : on < new DateOnly(2024, 7, 15) ? 47
      : on < new DateOnly(2025, 7, 15) ? 46
      : on < new DateOnly(2026, 7, 15) ? 44
      : 42;

    /// <summary>Monthly hours = weekly × 5 — 240 for 48h, 210 for 42h.</summary>
    public static decimal MonthlyHours(DateOnly on) => WeeklyHours(on) * 5m;

    /// <summary>Solidarity fund bands (Art. 8 Ley 797/2003), IBC in SMMLV.</summary>
    public static decimal SolidarityRate(decimal ibcInSmmlv) =>
        ibcInSmmlv < 4m ? 0m
      : ibcInSmmlv < 16m ? 0.01m
      : ibcInSmmlv < 17m ? 0.012m
      : ibcInSmmlv < 18m ? 0.014m
      : ibcInSmmlv < 19m ? 0.016m
      : ibcInSmmlv < 20m ? 0.018m
      : 0.02m;

    /// <summary>Round half up to the peso (Art. 283 ET) — every money value the payroll computes.</summary>
    public static decimal Peso(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);
    /// <summary>Round to the nearest 1,000 half-up — withholding is shown this way (Art. 383 ET). 173,472 → 173,000;
    /// 2,928,500 → 2,929,000.</summary>
    public static decimal Thousand(decimal value) => Math.Round(value / 1000m, 0, MidpointRounding.AwayFromZero) * 1000m;

    /// <summary>Colombian commercial days between two dates — the only day count payroll uses.
    /// Every month counts as 30 days: the last day of a month counts as its 30th.</summary>
    public static int Days360(DateOnly from, DateOnly to)
    {
        // The last day of any month counts as day 30, so 28 Feb and 31 Jan both become 30.
        static int Day(DateOnly d) => d.Day == DateTime.DaysInMonth(d.Year, d.Month) ? 30 : Math.Min(d.Day, 30);
        // A reversed range counts zero days.
        if (to < from) return 0;
        var start = from.Day == DateTime.DaysInMonth(from.Year, from.Month) && from.Day < 30 ? 30 : Day(from);
        // Both ends are counted. 1 Jan–31 Jan gives 30, 16 Feb–28 Feb gives 30 − 16 + 1 = 15, and
        // 1 Jan–31 Dec gives 330 + 29 + 1 = 360.
        return (to.Year - from.Year) * 360 + (to.Month - from.Month) * 30 + (Day(to) - start) + 1;
    }

    /// <summary>Voluntary pension / AFC share of the payment base.</summary>
    public const decimal VoluntaryShare = 0.30m;
    /// <summary>3,800 UVT a year ÷ 12.</summary>
    public const decimal VoluntaryCapUvtMonthly = 3800m / 12m;
    /// <summary>Share of the payment base for benefits.</summary>
    public const decimal BenefitsShare = 0.40m;
    /// <summary>1,340 UVT a year ÷ 12.</summary>
    public const decimal BenefitsCapUvtMonthly = 1340m / 12m;
    /// <summary>Exempt 25% (Art. 206 ET) — 790 UVT a year ÷ 12.</summary>
    public const decimal ExemptShare = 0.25m;
    /// <summary>
    /// About 65.83 UVT a month.
    /// </summary>
    public const decimal ExemptCapUvtMonthly = 790m / 12m;
    /// <summary>Dependents' deduction: 10% of the payment base, ≤ 32 UVT a year (Art. 387 ET).</summary>
    public const decimal DependentsShare = 0.10m;
    public const decimal DependentsCapUvt = 32m;
    public const decimal HousingInterestCapUvt = 100m;
    public const decimal PrepaidHealthCapUvt = 16m;
}
