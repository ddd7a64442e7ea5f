using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Domain.Payroll;

/// Persona a quien se le paga — todo lo que la DIAN exige del soporte de
/// nómina (art. 4.° Res. 000013/2021).
public class Employee : Entity, IDeletable
{
    private Employee()
    {
        FirstName = LastName = DocumentNumber = string.Empty;
    }

    public Employee(EmployeeData data, decimal smmlv)
    {
        FirstName = LastName = DocumentNumber = string.Empty;
        Update(data, smmlv);
        // Only the constructor activates the employee. Update leaves IsActive alone, so editing a
        // terminated or deleted employee does not bring them back.
        IsActive = true;
    }

    public int DocumentType { get; private set; }
    public string DocumentNumber { get; private set; }

    public string FirstName { get; private set; }
    public string LastName { get; private set; }
    public string? Position { get; private set; }
    public DateOnly HireDate { get; private set; }
    public ContractType Contract { get; private set; }
    public DateOnly? ContractEnd { get; private set; }
    public PayFrequency Frequency { get; private set; }

    /// Base mensual ordinaria. No existe tope máximo: cada entidad liquida
    /// sobre lo que el salario sea.
    public decimal Salary { get; private set; }
    public bool IntegralSalary { get; private set; }

    public string? Email { get; private set; }
    public string? Phone { get; private set; }
    public string? Address { get; private set; }
    public string? TownCode { get; private set; }

    /// Entidades — del catálogo DIAN, por su NIT. La ARL no va aquí: es de
    /// la empresa y un solo trabajador puede estar en una distinta.
    public Guid? EpsId { get; private set; }
    public Guid? PensionFundId { get; private set; }
    public Guid? SeveranceFundId { get; private set; }
    public int RiskClass { get; private set; } = 1;
    public bool HighRiskPension { get; private set; }
    public bool Pensioner { get; private set; }

    public EmployeePayMethod PayMethod { get; private set; }
    public string? Bank { get; private set; }
    public BankAccountType? AccountType { get; private set; }
    public string? AccountNumber { get; private set; }

    /// Deducciones que reducen la retención. Se anexa lo que el trabajador
    /// declare, en las condiciones que la DIAN exige.
    public bool HasDependents { get; private set; }
    public decimal PrepaidHealth { get; private set; }
    public decimal HousingInterest { get; private set; }
    public decimal VoluntaryContribution { get; private set; }

    /// Cuenta de acceso al portal: el empleado entra a ver sus desprendibles
    /// y firma. Sin cuenta, la nómina se sigue documentando normal; nadie se
    /// queda sin constancia por no poder entrar a la app.
    public Guid? UserId { get; private set; }
    public Guid? StoreId { get; private set; }

    public bool IsActive { get; private set; }

    /// Borrado lógico: quién eliminó el registro y cuándo.
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// This only deactivates and stamps the record. TerminationDate is left untouched, and WorksIn
    /// looks at dates alone.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public DateOnly? TerminationDate { get; private set; }
    public string FullName => $"{FirstName} {LastName}";

    public void Update(EmployeeData d, decimal smmlv)
    {
        if (string.IsNullOrWhiteSpace(d.DocumentNumber))
            throw new DomainException("employee.document", "Indique el número de documento.");
        if (string.IsNullOrWhiteSpace(d.FirstName) || string.IsNullOrWhiteSpace(d.LastName))
            throw new DomainException("employee.name", "Indique nombres y apellidos.");
        if (d.Salary <= 0)
            throw new DomainException("employee.salary", "Indique el salario.");
        if (d.RiskClass is < 1 or > 5)
            throw new DomainException("employee.risk", "La clase de riesgo va de 1 a 5.");
        if (d.Contract == ContractType.FixedTerm && d.ContractEnd is null)
            throw new DomainException("employee.contract_end",
                "Un contrato a término fijo necesita la fecha de terminación.");
        // This check runs on the given end date even for contract types whose end date is
        // discarded below. An end date equal to the hire date passes.
        if (d.ContractEnd is { } end && end < d.HireDate)
            throw new DomainException("employee.contract_end",
                "La terminación del contrato no puede ser antes del ingreso.");

        // The integral floor is 10 minimum wages plus 30 %, that is 13 times the minimum. With a
        // minimum of 1,000,000 the salary must reach 13,000,000.
        if (d.IntegralSalary &&
            d.Salary < smmlv * 10m * 1.3m)
            throw new DomainException("employee.integral",
                "El salario integral es de mínimo 10 salarios mínimos " +
                "más 30 % de prestaciones " +
                $"({PayrollLaw.Peso(smmlv * 10m * 1.3m):N0}).");

        // Apprentices and interns are exempt from the minimum. An integral salary is also exempt
        // because it already cleared the higher floor above.
        if (d.Contract is not (ContractType.Apprenticeship or ContractType.Internship) &&
            d.Salary < smmlv && !d.IntegralSalary)
            throw new DomainException("employee.minimum",
                $"El salario no puede ser menor que el mínimo ({smmlv:N0}). Si trabaja medio tiempo, " +
                "liquide los días u horas como novedad.");

        if (d.PayMethod == EmployeePayMethod.Transfer &&
            string.IsNullOrWhiteSpace(d.AccountNumber))
            throw new DomainException("employee.account",
                "Para pagar por transferencia indique la cuenta.");

        if (d.PrepaidHealth < 0 || d.HousingInterest < 0 || d.VoluntaryContribution < 0)
            throw new DomainException("employee.deductions",
                "Los valores de deducciones no pueden ser negativos.");

        // Teléfono obligatorio: es la vía de contacto con el trabajador.
        var doc = CustomerDocuments.Normalize(d.DocumentType, d.DocumentNumber);
        // The 20-character limit applies to the normalized document, which is the form that gets
        // stored.
        if (doc.Length > 20)
            throw new DomainException("employee.document",
                "El número de documento admite máximo 20 caracteres.");
        var first = Fields.Required(d.FirstName, "los nombres", 80, "employee.name");
        var last = Fields.Required(d.LastName, "los apellidos", 80, "employee.name");
        var position = Fields.Optional(d.Position, "el cargo", 80);
        var email = Emails.Normalize(d.Email);
        var phone = Phones.Require(d.Phone, "El teléfono");
        var address = Fields.Optional(d.Address, "la dirección", 200);
        var bank = Fields.Optional(d.Bank, "el banco", 60);
        // Dashes and spaces are removed before the digits check, so "123-456 78" is checked and
        // stored as "12345678".
        var account = Fields.Digits(d.AccountNumber?.Replace("-", "").Replace(" ", ""),
            "el número de cuenta", 20, 1);

        DocumentType = d.DocumentType;
        DocumentNumber = doc;
        FirstName = Names.Upper(first);
        LastName = Names.Upper(last);
        Position = position;
        HireDate = d.HireDate;
        Contract = d.Contract;
        // Only fixed-term, apprenticeship and internship contracts keep an end date. For any other
        // type it is cleared even if one was sent.
        ContractEnd = d.Contract is ContractType.FixedTerm or ContractType.Apprenticeship
            or ContractType.Internship
            ? d.ContractEnd
            : null;

        Frequency = d.Frequency;
        Salary = d.Salary;
        // Apprenticeship and internship contracts never store an integral salary, whatever the
        // input flag says.
        IntegralSalary = d.IntegralSalary &&
            d.Contract is not (ContractType.Apprenticeship or ContractType.Internship);

        Email = email;
        Phone = phone;
        Address = address;
        TownCode = Clean(d.TownCode);

        EpsId = d.EpsId;
        PensionFundId = d.PensionFundId;
        SeveranceFundId = d.SeveranceFundId;
        RiskClass = d.RiskClass;
        HighRiskPension = d.HighRiskPension;
        Pensioner = d.Pensioner;

        PayMethod = d.PayMethod;
        Bank = bank;
        // A transfer without an account type defaults to savings. Other pay methods keep whatever
        // type was sent, including none.
        AccountType = d.PayMethod == EmployeePayMethod.Transfer
            ? d.AccountType ?? BankAccountType.Savings
            : d.AccountType;
        AccountNumber = account;

        HasDependents = d.HasDependents;
        PrepaidHealth = d.PrepaidHealth;
        HousingInterest = d.HousingInterest;
        VoluntaryContribution = d.VoluntaryContribution;
        UserId = d.UserId;
        StoreId = d.StoreId;

        // Blank town codes are stored as null rather than as empty text.
        static string? Clean(string? r) => string.IsNullOrWhiteSpace(r) ? null : r.Trim();
    }

    /// Retiro real: marca el último día, y desde entonces el trabajador no
    /// se liquida más.
    public void Terminate(DateOnly lastDay)
    {
        // Termination on the hire date itself is allowed. Calling this again overwrites the last
        // day.
        if (lastDay < HireDate)
            throw new DomainException("employee.termination",
                "El retiro no puede ser antes del ingreso.");
        TerminationDate = lastDay;
        IsActive = false;
    }

    /// La Ley 1581 de 2012 exige pedirle permiso al trabajador para guardar
    /// sus datos personales y dejar constancia de que lo dio. Eso lo capta
    /// el empleador de su parte una vez (quedando el registro en el
    /// expediente). La fecha se guarda y no se sobreescribe si ya había un
    /// consentimiento anterior.
    public void RecordDataConsent(DateTime utc)
        => DataConsentUtc ??= utc;

    /// El derecho de supresión de la Ley 1581 de 2012 (art. 8, e; art. 14).
    /// Una vez extinguida la relación laboral, se borran los datos de
    /// contacto y bancarios y se desconecta la cuenta; nombre y documento
    /// se conservan para el soporte de nómina.
    public void SuppressPersonalData(DateTime utc)
    {
        // This applies to anyone inactive, whether terminated or marked deleted.
        if (IsActive)
            throw new DomainException("employee.suppress_active",
                "Solo se suprimen los datos de un empleado retirado.");

        Email = null;
        Phone = null;
        Address = null;
        Bank = null;
        AccountNumber = null;
        AccountType = null;
        // Pay method falls back to cash because a transfer with no account number would fail the
        // check in Update.
        PayMethod = EmployeePayMethod.Cash;
        UserId = null;
        PersonalDataSuppressedUtc = utc;
    }

    public DateTime? DataConsentUtc { get; private set; }
    public DateTime? PersonalDataSuppressedUtc { get; private set; }

    /// Reintegro: si fue un error o se arrepintió el trabajador, vuelve
    /// como si no se hubiera ido.
    public void Reinstate()
    {
        // Deletion stamps and suppressed personal data are left as they are.
        TerminationDate = null;
        IsActive = true;
    }

    /// Si prestó servicios en el periodo. Se liquida el que estuvo vinculado en algún
    /// momento de él — incluso quien empezó o se retiró dentro de la misma
    /// quincena, por el valor que corresponda a esos días.
    public bool WorksIn(DateOnly from, DateOnly to)
        => HireDate <= to && (TerminationDate is null || TerminationDate >= from);
}

/// Ítems que se generan solos cada periodo.
public class EmployeeRecurringItem : Entity
{
    private EmployeeRecurringItem()
    {
        Description = string.Empty;
    }

    public EmployeeRecurringItem(Guid employeeId, RecurringKind kind, string description,
        decimal amountPerPeriod, decimal? loanTotal)
    {
        EmployeeId = employeeId;
        Kind = kind;
        Description = string.Empty;
        // Description and amount are validated before the loan total.
        Update(description, amountPerPeriod, isActive: true);
        if (kind == RecurringKind.Loan)
        {
            // This rejects a missing total as well as a zero or negative one. Non-loan kinds keep
            // Balance at zero.
            if (loanTotal is not > 0)
                throw new DomainException("recurring.loan", "Indique el valor total del préstamo.");
            LoanTotal = loanTotal;
            Balance = loanTotal.Value;
        }
    }

    public Guid EmployeeId { get; private set; }
    public RecurringKind Kind { get; private set; }
    public string Description { get; private set; }

    /// Cuánto se descuenta por periodo. Para préstamos, la cuota — y el saldo
    /// se reduce solo a medida que cada nómina la aplica.
    public decimal AmountPerPeriod { get; private set; }
    public decimal? LoanTotal { get; private set; }

    /// Saldo pendiente, solo para préstamos.
    public decimal Balance { get; private set; }
    public bool IsActive { get; private set; }

    public bool IsDeduction => Kind is RecurringKind.Loan or RecurringKind.Garnishment
        or RecurringKind.OtherDeduction;

    /// <summary>
    /// Changing a loan's instalment leaves LoanTotal and Balance untouched.
    /// </summary>
    public void Update(string description, decimal amountPerPeriod, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new DomainException("recurring.description", "Describa el concepto.");
        if (amountPerPeriod <= 0)
            throw new DomainException("recurring.amount", "El valor por periodo debe ser mayor que cero.");
        Description = description.Trim();
        AmountPerPeriod = amountPerPeriod;
        IsActive = isActive;
    }

    /// Lo que realmente se descuenta esta vez: la cuota sin pasarse del saldo.
    public decimal Installment => Kind == RecurringKind.Loan
        ? Math.Min(AmountPerPeriod, Balance)
        : AmountPerPeriod;

    /// <summary>
    /// Only loans carry a balance. It floors at zero and the loan switches off once paid. Example:
    /// balance 150,000 with a 100,000 instalment leaves 50,000, the next Installment is 50,000, and
    /// then the item goes inactive.
    /// </summary>
    public void Apply(decimal amount)
    {
        if (Kind != RecurringKind.Loan) return;
        Balance = Math.Max(0, Balance - amount);
        if (Balance == 0) IsActive = false;
    }

    /// <summary>
    /// This undoes an Apply, capped at LoanTotal. It reactivates whenever a balance remains, even
    /// if the item had been switched off through Update. Example: total 300,000 at balance 0,
    /// revert 100,000, and the balance is 100,000 with the item active again.
    /// </summary>
    public void Revert(decimal amount)
    {
        if (Kind != RecurringKind.Loan) return;
        Balance = Math.Min(LoanTotal ?? Balance + amount, Balance + amount);
        if (Balance > 0) IsActive = true;
    }
}

/// Periodo de pago: la quincena o el mes.
public readonly record struct PayrollPeriod(int Year, int Month, int Half)
{
    /// <summary>
    /// Monthly periods always get Half 0. Fortnights must be 1 or 2.
    /// </summary>
    public static PayrollPeriod For(int year, int month, PayFrequency frequency, int half)
        => new(year, month, frequency == PayFrequency.Monthly ? 0 : half is 1 or 2 ? half
            : throw new DomainException("payroll.half", "Indique la quincena."));

    /// <summary>Un periodo pedido por año, mes y quincena (0 = el mes entero).</summary>
    public static void Check(int year, int month, int half)
    {
        if (year is < 2000 or > 2100 || month is < 1 or > 12 || half is < 0 or > 2)
            throw new DomainException("payroll.period", "Periodo no válido.");
    }

    public DateOnly From => new(Year, Month, Half == 2 ? 16 : 1);
    /// <summary>
    /// Half 1 ends on the 15th. Half 2 and monthly periods both end on the month's last day, so a
    /// second fortnight of February runs from the 16th to the 28th or 29th.
    /// </summary>
    public DateOnly To => Half == 1
        ? new DateOnly(Year, Month, 15)
        : new DateOnly(Year, Month, DateTime.DaysInMonth(Year, Month));

    /// La segunda quincena, o el mes entero, es la que cierra el mes.
    public bool ClosesMonth => Half != 1;

    /// <summary>
    /// Only the monthly label capitalises the month name. In fortnight labels it sits mid-sentence.
    /// </summary>
    public string Label => Half switch
    {
        1 => $"Primera quincena de {MonthName(Month)} {Year}",
        2 => $"Segunda quincena de {MonthName(Month)} {Year}",
        _ => $"{char.ToUpperInvariant(MonthName(Month)[0])}{MonthName(Month)[1..]} {Year}",
    };

    public static string MonthName(int month)
        => System.Globalization.CultureInfo.GetCultureInfo("es-CO").DateTimeFormat.GetMonthName(month);
}
