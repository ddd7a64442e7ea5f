/*
 * Holds payroll configuration. PayrollYear keeps the legal values for one year, and its Update
 * checks them. Defaults provides two starting years marked as unconfirmed. PayrollSettings keeps
 * the employer's options and two numbering sequences for electronic documents, one for originals
 * and one for adjustments. UpdateElectronic can only move those sequences forward, and TakeNumber
 * hands out numbers from them.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>Valores de la ley que cambian cada año.</summary>
public class PayrollYear : Entity
{
    /// <summary>
    /// Year is set before Update runs, because Update checks Year.
    /// </summary>
    public PayrollYear(int year, decimal minimumWage, decimal transportAllowance, decimal uvt, bool confirmed)
    {
        Year = year;
        Update(minimumWage, transportAllowance, uvt, confirmed);
    }

    private PayrollYear() { }

    public int Year { get; private set; }
    public decimal MinimumWage { get; private set; }
    public decimal TransportAllowance { get; private set; }
    public decimal Uvt { get; private set; }
    public bool Confirmed { get; private set; }

    public void Update(decimal minimumWage, decimal transportAllowance, decimal uvt, bool confirmed)
    {
        // The year range is checked on every update, including the one the constructor makes.
        if (Year is < 2020 or > 2100) throw new DomainException("payroll.year", "Año no válido.");
        // The transport allowance may be zero; the minimum wage and the UVT must be positive.
        if (minimumWage <= 0 || transportAllowance < 0 || uvt <= 0)
            throw new DomainException("payroll.year_values", "Indique salario mínimo, auxilio de transporte y UVT.");
        MinimumWage = minimumWage;
        TransportAllowance = transportAllowance;
        Uvt = uvt;
        Confirmed = confirmed;
    }

    /// <summary>Valores conocidos al arrancar. Se ajustan cuando sale la ley del año.</summary>
    public static IEnumerable<PayrollYear> Defaults()
    {
        // Each enumeration creates new instances, all with Confirmed false.
        yield return new PayrollYear(2025, 1_423_500, 200_000, 49_799, false);
        yield return new PayrollYear(2026, 1_750_905, 249_095, 52_374, false);
    }
}

/// <summary>Configuración del empleador: fondos, ARL y si está exonerado.</summary>
public class PayrollSettings : Entity
{
    /// <summary>Exonerado de aportes parafiscales.</summary>
    public bool ExemptFromParafiscals { get; private set; } = true;
    public bool SaturdayIsWorkday { get; private set; } = true;
    public Guid? ArlId { get; private set; }
    public Guid? FamilyFundId { get; private set; }
    /// <summary>
    /// Must stay between 1 and 5; UpdateEmployer enforces this.
    /// </summary>
    public int DefaultRiskClass { get; private set; } = 1;
    public string? ArlActivityCode { get; private set; }

    public string ElectronicPrefix { get; private set; } = "NE";
    public long ElectronicNextNumber { get; private set; } = 1;
    public string AdjustmentPrefix { get; private set; } = "NA";
    public long AdjustmentNextNumber { get; private set; } = 1;
    public bool ElectronicEnabled { get; private set; }

    /// <summary>1=producción, 2=habilitación.</summary>
    public int ElectronicEnvironment { get; private set; } = 2;
    public string? TestSetId { get; private set; }

    public void UpdateEmployer(bool exempt, bool saturdayIsWorkday, Guid? arlId, Guid? familyFundId,
        int defaultRiskClass, string? arlActivityCode)
    {
        // A blank code becomes null. Otherwise, after trimming, it must be exactly 7 ASCII digits:
        // " 4711001 " passes, while "47110" and "47110A1" throw.
        string? code = string.IsNullOrWhiteSpace(arlActivityCode) ? null : arlActivityCode.Trim();
        if (code is not null && (code.Length != 7 || !code.All(char.IsAsciiDigit)))
            throw new DomainException("payroll.activity",
                "El código de actividad económica de la ARL tiene 7 dígitos.");
        ArlActivityCode = code;
        if (defaultRiskClass is < 1 or > 5)
            throw new DomainException("payroll.risk_class", "La clase de riesgo va de 1 a 5.");
        ExemptFromParafiscals = exempt;
        SaturdayIsWorkday = saturdayIsWorkday;
        ArlId = arlId;
        FamilyFundId = familyFundId;
        DefaultRiskClass = defaultRiskClass;
    }

    public void UpdateElectronic(bool enabled, string prefix, long nextNumber,
        string adjustmentPrefix, long adjustmentNext, int environment, string? testSetId)
    {
        // Checks and normalizes a prefix: blank throws, and the rest is trimmed, upper-cased and
        // limited to 4 characters, so " ne " becomes "NE" and "NOMIN" throws.
        static string Prefix(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) throw new DomainException("payroll.prefix", "Indique el prefijo.");
            var clean = p.Trim().ToUpperInvariant();
            if (clean.Length is 0 or > 4) throw new DomainException("payroll.prefix", "El prefijo tiene máximo 4 letras.");
            return clean;
        }
        // Both sequences may stay where they are or move forward, never back. With
        // ElectronicNextNumber at 10, passing 10 is accepted and 9 throws.
        if (nextNumber < ElectronicNextNumber || adjustmentNext < AdjustmentNextNumber)
            throw new DomainException("payroll.consecutive", "El consecutivo no puede retroceder: ya se usaron números anteriores.");
        // Only the values 1 and 2 described on ElectronicEnvironment are accepted.
        if (environment is not (1 or 2))
            throw new DomainException("payroll.environment", "Ambiente no válido.");
        ElectronicEnabled = enabled;
        ElectronicPrefix = Prefix(prefix);
        ElectronicNextNumber = nextNumber;
        AdjustmentPrefix = Prefix(adjustmentPrefix);
        AdjustmentNextNumber = adjustmentNext;
        ElectronicEnvironment = environment;
        TestSetId = string.IsNullOrWhiteSpace(testSetId) ? null : testSetId.Trim();
    }

    /// <summary>Toma el siguiente consecutivo para un documento (original o ajuste).</summary>
    public (string prefix, long number) TakeNumber(bool adjustment)
    {
        // Returns the current number, then increments it. With AdjustmentNextNumber at 5 and the
        // default prefix, the call returns ("NA", 5) and leaves 6 for the next call.
        if (adjustment) return (AdjustmentPrefix, AdjustmentNextNumber++);
        return (ElectronicPrefix, ElectronicNextNumber++);
    }
}
