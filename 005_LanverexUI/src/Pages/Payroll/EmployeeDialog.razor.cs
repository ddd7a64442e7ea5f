using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>
/// La ficha del empleado: identidad, contrato, salario, seguridad social y forma
/// de pago. Crea (Employee nulo) o modifica; lo que la ficha no muestra
/// (conceptos fijos, dependientes, deducciones, usuario) se conserva. Cierra con
/// el empleado guardado, o con «eliminado».
/// </summary>
public partial class EmployeeDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public EmployeeDto? Employee { get; set; }

    [Inject] private IPayrollClient Payroll { get; set; } = null!;

    private IReadOnlyList<SocialSecurityEntityDto> _entities = [];
    private CustomerDocType _docType = CustomerDocType.CedulaCiudadania;
    private string _document = string.Empty, _firstName = string.Empty, _lastName = string.Empty;
    private string? _position, _email, _phone, _address, _bank, _account;
    private DateTime? _hire = DateTime.Today, _contractEnd;
    private EmployeeContract _contract = EmployeeContract.Indefinite;
    private PayPeriodicity _frequency = PayPeriodicity.Monthly;
    private decimal _salary;
    private bool _integral, _consent;
    private int _riskClass = 1;
    private Guid? _eps, _pension, _severance;
    private EmployeePayMethod _payMethod = EmployeePayMethod.Cash;
    private BankAccountKind? _accountType;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        if (Employee is { } e)
        {
            _docType = e.DocType; _document = e.DocumentNumber; _firstName = e.FirstName; _lastName = e.LastName;
            _position = e.Position; _hire = PayrollUi.ToDate(e.HireDate); _contract = e.Contract;
            _contractEnd = PayrollUi.ToDate(e.ContractEnd); _frequency = e.Frequency; _salary = e.Salary;
            _integral = e.IntegralSalary; _email = e.Email; _phone = e.Phone; _address = e.Address;
            _eps = e.EpsId; _pension = e.PensionFundId; _severance = e.SeveranceFundId; _riskClass = e.RiskClass;
            _payMethod = e.PayMethod; _bank = e.Bank; _accountType = e.AccountType; _account = e.AccountNumber;
            _consent = e.DataConsentUtc is not null;
        }
        try { _entities = await Payroll.GetSocialSecurityEntitiesAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        if (_hire is null) { _error = "Indique la fecha de ingreso."; return; }
        _busy = true;
        _error = null;
        try
        {
            var e = Employee;
            var transfer = _payMethod == EmployeePayMethod.Transfer;
            var saved = await Payroll.SaveEmployeeAsync(e?.Id, new SaveEmployeeRequest(
                _docType, _document, _firstName, _lastName, _position,
                DateOnly.FromDateTime(_hire.Value), _contract,
                _contract == EmployeeContract.Indefinite ? null : PayrollUi.FromDate(_contractEnd),
                _frequency, _salary, _integral, _email, _phone, _address,
                e?.TownCode, _eps, _pension, _severance, _riskClass, e?.HighRiskPension ?? false, e?.Pensioner ?? false,
                _payMethod, transfer ? _bank : null, transfer ? _accountType : null, transfer ? _account : null,
                e?.HasDependents ?? false, e?.PrepaidHealth ?? 0, e?.HousingInterest ?? 0, e?.VoluntaryContribution ?? 0,
                e?.UserId,
                (e?.Recurring ?? []).Select(r => new RecurringItemRequest(r.Id, r.Kind, r.Description, r.AmountPerPeriod, r.LoanTotal, r.IsActive)).ToList(),
                _consent));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
