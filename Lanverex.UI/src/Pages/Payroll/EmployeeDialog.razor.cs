/*
 * Creates or edits an employee. An existing employee's fields, dates and fixed concepts are copied
 * into local state, while new ones keep the declared defaults. Social-security entities always
 * load; users load only for someone with users.manage. Save checks the hire date, drops values
 * that do not apply (contract end for indefinite contracts, bank data unless paying by transfer),
 * and closes with the saved employee.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>
/// La ficha del empleado: identidad, contrato, salario, seguridad social, forma
/// de pago, deducciones de la retención y conceptos fijos. Crea (Employee nulo) o
/// modifica. Cierra con el empleado guardado, o con «eliminado».
/// </summary>
public partial class EmployeeDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public EmployeeDto? Employee { get; set; }

    [Inject] private IPayrollClient Payroll { get; set; } = null!;
    [Inject] private IAdminClient Admin { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;

    private IReadOnlyList<SocialSecurityEntityDto> _entities = [];
    /// <summary>
    /// New employees default to CedulaCiudadania, an indefinite monthly contract, cash payment,
    /// risk class 1 and a hire date of today.
    /// </summary>
    private CustomerDocType _docType = CustomerDocType.CedulaCiudadania;
    private string _document = string.Empty, _firstName = string.Empty, _lastName = string.Empty;
    private string? _position, _email, _phone, _address, _bank, _account;
    /// <summary>
    /// The hire date is required on save; the contract end is sent only for contracts that are not
    /// indefinite.
    /// </summary>
    private DateTime? _hire = DateTime.Today, _contractEnd;
    private EmployeeContract _contract = EmployeeContract.Indefinite;
    private PayPeriodicity _frequency = PayPeriodicity.Monthly;
    private decimal _salary;
    private bool _integral, _consent;
    private int _riskClass = 1;
    private Guid? _eps, _pension, _severance;
    private EmployeePayMethod _payMethod = EmployeePayMethod.Cash;
    /// <summary>
    /// Account type, bank and number are kept while editing, but SaveAsync sends them only when the
    /// pay method is Transfer.
    /// </summary>
    private BankAccountKind? _accountType;
    private string? _town;
    private bool _highRisk, _pensioner, _dependents;
    private decimal _prepaidHealth, _housingInterest, _voluntary;
    private Guid? _userId;
    /// <summary>
    /// Stays null without users.manage, which leaves the user link at its loaded value.
    /// </summary>
    private IReadOnlyList<UserDto>? _users;
    private List<Recurring> _recurring = [];
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        if (Employee is { } e)
        {
            _docType = e.DocType; _document = e.DocumentNumber; _firstName = e.FirstName; _lastName = e.LastName;
            // Dates are converted by PayrollUi.ToDate for the pickers and back by
            // PayrollUi.FromDate on save.
            _position = e.Position; _hire = PayrollUi.ToDate(e.HireDate); _contract = e.Contract;
            _contractEnd = PayrollUi.ToDate(e.ContractEnd); _frequency = e.Frequency; _salary = e.Salary;
            _integral = e.IntegralSalary; _email = e.Email; _phone = e.Phone; _address = e.Address;
            _eps = e.EpsId; _pension = e.PensionFundId; _severance = e.SeveranceFundId; _riskClass = e.RiskClass;
            _payMethod = e.PayMethod; _bank = e.Bank; _accountType = e.AccountType; _account = e.AccountNumber;
            // Consent is only a flag here, true when a consent time is recorded.
            _consent = e.DataConsentUtc is not null;
            _town = e.TownCode; _highRisk = e.HighRiskPension; _pensioner = e.Pensioner; _dependents = e.HasDependents;
            _prepaidHealth = e.PrepaidHealth; _housingInterest = e.HousingInterest; _voluntary = e.VoluntaryContribution; _userId = e.UserId;
            // Each concept becomes an editable Recurring. Balance is copied for display but is not
            // sent back on save.
            _recurring = e.Recurring.Select(r => new Recurring { Id = r.Id, Kind = r.Kind, Description = r.Description,
                Amount = r.AmountPerPeriod, LoanTotal = r.LoanTotal, Balance = r.Balance, IsActive = r.IsActive }).ToList();
        }
        try
        {
            _entities = await Payroll.GetSocialSecurityEntitiesAsync();
            // Los usuarios solo los ve quien los administra; sin ese permiso el vínculo queda como está.
            if (Session.Has("users.manage")) _users = await Admin.GetUsersAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        // Stops before any call, leaving _busy untouched.
        if (_hire is null) { _error = "Indique la fecha de ingreso."; return; }
        _busy = true;
        _error = null;
        try
        {
            var e = Employee;
            // Decides whether the bank, account type and account number are sent or replaced with
            // null.
            var transfer = _payMethod == EmployeePayMethod.Transfer;
            // A new employee has no id, so Employee's null id means create. A null Description is
            // sent as an empty string, and the consent flag goes last.
            var saved = await Payroll.SaveEmployeeAsync(e?.Id, new SaveEmployeeRequest(
                _docType, _document, _firstName, _lastName, _position,
                DateOnly.FromDateTime(_hire.Value), _contract,
                _contract == EmployeeContract.Indefinite ? null : PayrollUi.FromDate(_contractEnd),
                _frequency, _salary, _integral, _email, _phone, _address,
                _town, _eps, _pension, _severance, _riskClass, _highRisk, _pensioner,
                _payMethod, transfer ? _bank : null, transfer ? _accountType : null, transfer ? _account : null,
                _dependents, _prepaidHealth, _housingInterest, _voluntary, _userId,
                _recurring.Select(r => new RecurringItemRequest(r.Id, r.Kind, r.Description ?? "", r.Amount, r.LoanTotal, r.IsActive)).ToList(),
                _consent));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Un concepto fijo (préstamo, embargo, descuento o bonificación) mientras se edita.</summary>
    private sealed class Recurring
    {
        /// <summary>
        /// A null Id marks a concept added in this dialog.
        /// </summary>
        public Guid? Id;
        /// <summary>
        /// A new concept starts as an active loan with zero amount.
        /// </summary>
        public RecurringType Kind = RecurringType.Loan;
        public string? Description;
        public decimal Amount;
        public decimal? LoanTotal, Balance;
        public bool IsActive = true;
    }
}
