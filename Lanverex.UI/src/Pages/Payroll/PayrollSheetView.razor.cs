using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>
/// El detalle de una nómina: una línea por empleado con lo devengado, las
/// deducciones y el neto, y, si está liquidada, los pagos.
/// </summary>
public partial class PayrollSheetView : ComponentBase
{
    [Parameter, EditorRequired]
    public PayrollSheetDto Sheet { get; set; } = null!;

    /// <summary>Lo que se ve para editar o revisar las novedades de cada
    /// empleado dentro de su detalle.</summary>
    [Parameter]
    public RenderFragment<PayrollLineDto>? NoveltyContent { get; set; }

    /// <summary>Cuando algo cambia — la nómina se liquida de nuevo, una
    /// línea se edita o se paga — para que quien la muestra recargue.</summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    [Inject] private ClientSession Session { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private IDialogService Dialogs { get; set; } = null!;

    [Inject] private BrowserFiles Files { get; set; } = null!;

    [Inject] private IPosDevices Devices { get; set; } = null!;

    [Inject] private IPayrollClient Payroll { get; set; } = null!;

    [Inject] private DocumentPrinter Printer { get; set; } = null!;

    /// <summary>Lo que se muestra si el periodo no tiene empleados.</summary>
    [Parameter]
    public string Empty { get; set; } = "No hay empleados para liquidar en este periodo.";

    private readonly HashSet<Guid> _open = [];

    private readonly HashSet<Guid> _selected = [];

    /// <summary>Liquidada: la nómina ya se guardó y tiene número, pagos y desprendibles.</summary>
    private bool Approved => Sheet.RunId is not null;

    /// <summary>Las líneas que aún no se pagan.</summary>
    private List<PayrollLineDto> Pending
        => Sheet.Lines.Where(l => l.PaymentId is null).ToList();

    /// <summary>
    /// Runs after every parameter update, including the reload that follows Changed. It drops
    /// selected ids that are no longer pending or no longer present, so the "Pagar marcados" count
    /// matches what PayAsync would send.
    /// </summary>
    protected override void OnParametersSet() =>
        // Lo pagado no se selecciona.
        _selected.RemoveWhere(id => Pending.All(l => l.LineId != id));

    private void Toggle(PayrollLineDto? line)
    {
        if (line is null)
        {
            return;
        }

        // Add returns false when the id is already open, so one click opens and the next closes.
        // It is keyed by EmployeeId, not LineId, so an open detail stays open across reloads while
        // the employee is still listed.
        if (!_open.Add(line.EmployeeId))
        {
            _open.Remove(line.EmployeeId);
        }
    }

    private void Select(PayrollLineDto line, bool on)
    {
        if (on)
        {
            // LineId is nullable on the DTO. Reading .Value throws if a line without an id reaches
            // here.
            _selected.Add(line.LineId!.Value);
        }
        else
        {
            _selected.Remove(line.LineId!.Value);
        }
    }

    /// <summary>Paga con un diálogo las líneas marcadas o, si no, todas las
    /// pendientes.</summary>
    private async Task PayAsync(bool onlySelected)
    {
        // Filtering through Pending means a stale selected id for a line paid meanwhile is never
        // sent to the dialog.
        var lines = onlySelected
            ? Pending.Where(l => _selected.Contains(l.LineId!.Value)).ToList()
            : Pending;
        var dialog = await Dialogs.ShowAsync<PayPayrollDialog>(
            "Registrar pago de nómina",
            new DialogParameters<PayPayrollDialog>
            {
                { x => x.RunId, Sheet.RunId!.Value },
                { x => x.Lines, lines }
            },
            PayrollUi.Options());
        var result = await dialog.Result;
        // A cancelled dialog, or any result that is not the list of created payments, leaves the
        // selection and the sheet untouched.
        if (result is not { Canceled: false, Data: IReadOnlyList<PayrollPaymentDto> created })
        {
            return;
        }

        // Example: payments of 150000 and 200000 give "2 pago(s) registrado(s) por" followed by
        // Money(350000).
        Snackbar.Add(
            $"{created.Count} pago(s) registrado(s) por {PosState.Money(created.Sum(p => p.Amount))}.",
            Severity.Success);
        _selected.Clear();
        await Changed.InvokeAsync();
    }

    /// <summary>Anula la nómina liquidada y deja el periodo listo para liquidar
    /// de nuevo. No se puede si ya hay pagos — esos se anulan uno a uno.</summary>
    private async Task VoidAsync()
    {
        var dialog = await Dialogs.ShowAsync<ReasonDialog>(
            $"Anular {Sheet.Number}",
            new DialogParameters<ReasonDialog>
            {
                { x => x.Message,
                    "La nómina queda anulada (no se borra) y el periodo se puede volver a liquidar. Los préstamos recuperan las cuotas descontadas." }
            },
            PayrollUi.Options());
        var result = await dialog.Result;
        if (result is not { Canceled: false, Data: string reason })
        {
            return;
        }

        try
        {
            // Only ApiException is shown as a message; other exceptions propagate. Changed is
            // raised only on success.
            await Payroll.VoidPayrollRunAsync(Sheet.RunId!.Value, new VoidPayrollRequest(reason));
            Snackbar.Add("Nómina anulada.", Severity.Success);
            await Changed.InvokeAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>Anula el pago de una línea: si fue en efectivo, el dinero
    /// vuelve a la caja. La línea queda pendiente para pagarse otra vez.</summary>
    private async Task VoidPaymentAsync(PayrollLineDto line)
    {
        var message = line.PayMethod == EmployeePayMethod.Cash
            ? $"Se anula el pago {line.PaymentNumber} a {line.Employee}. Si fue en efectivo, el dinero vuelve a la caja (el turno debe seguir abierto)."
            : $"Se anula el pago {line.PaymentNumber} a {line.Employee} y queda pendiente de pago.";
        // Anything but true aborts.
        if (await ConfirmDialogs.ConfirmAsync(
            Dialogs, "Anular pago", message, "Anular pago") != true)
        {
            return;
        }

        try
        {
            await Payroll.VoidPayrollPaymentAsync(line.PaymentId!.Value);
            Snackbar.Add("Pago anulado.", Severity.Success);
            await Changed.InvokeAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>Descarga el desprendible de una línea en PDF.</summary>
    private async Task PdfAsync(PayrollLineDto line)
    {
        try
        {
            var pdf = await Payroll.GetPayslipPdfAsync(Sheet.RunId!.Value, line.LineId!.Value);
            // Example: sheet number N-12 and document 1020 give the file name "N-12-1020.pdf".
            await Files.DownloadAsync(pdf, $"{Sheet.Number}-{line.Document}.pdf", "application/pdf");
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>Imprime el desprendible de una línea en la impresora de la
    /// caja; si no se puede, avisa.</summary>
    private async Task PrintAsync(PayrollLineDto line)
    {
        try
        {
            var document = await Payroll.GetPayslipPrintAsync(Sheet.RunId!.Value, line.LineId!.Value);
            var result = await Printer.PrintAsync(document);
            // A printer failure comes back as a result, not an exception, so it is reported as a
            // warning rather than an error.
            if (!result.Success)
            {
                Snackbar.Add(result.Message, Severity.Warning);
            }
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>Manda el desprendible al correo del empleado.</summary>
    private async Task EmailAsync(PayrollLineDto line)
    {
        try
        {
            await Payroll.EmailPayslipAsync(Sheet.RunId!.Value, line.LineId!.Value);
            // The row disables this button when Email is null, so from there the message always
            // names an address.
            Snackbar.Add($"Desprendible enviado a {line.Email}.", Severity.Success);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
