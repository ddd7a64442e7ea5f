/*
 * Declares the payroll contract over settings, yearly minimum wage, social security entities,
 * employees, novelties, half-month runs, payments, payslips, vacations, contract termination,
 * monthly social security and electronic payroll. A run is previewed and approved through the same
 * PayrollPeriodRequest, and a termination through the same TerminationRequest. Runs are then
 * listed, paid and voided by Guid. Payslips are addressed by run id together with line id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Cliente de la nómina colombiana (planilla): configuración general, seguridad social y
/// fondos, empleados, novedades, liquidación quincenal, nómina electrónica y vacaciones.
/// La implementación pega contra los endpoints de
/// <c>Lanverex.Api.Payroll.PayrollEndpoints</c> (Desktop/Maui vía HTTP).
/// </summary>
public interface IPayrollClient
{
    // Configuración general (payroll_settings).
    Task<PayrollSettingsDto> GetPayrollSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Settings are saved by sending the whole PayrollSettingsDto back, with no separate request
    /// type.
    /// </summary>
    Task<PayrollSettingsDto> SavePayrollSettingsAsync(PayrollSettingsDto settings, CancellationToken ct = default);

    // Historial del salario mínimo por año (payroll_year).
    Task<IReadOnlyList<PayrollYearDto>> GetPayrollYearsAsync(CancellationToken ct = default);
    /// <summary>
    /// A year is saved with the same PayrollYearDto that the list returns.
    /// </summary>
    Task<PayrollYearDto> SavePayrollYearAsync(PayrollYearDto year, CancellationToken ct = default);

    // Entidades de seguridad social y fondos.
    Task<IReadOnlyList<SocialSecurityEntityDto>> GetSocialSecurityEntitiesAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes a nullable id together with the request object.
    /// </summary>
    Task<SocialSecurityEntityDto> SaveSocialSecurityEntityAsync(Guid? id, SaveSocialSecurityEntityRequest request, CancellationToken ct = default);

    // Empleados.
    Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(bool includeRetired = false, string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Like the other save methods, this pairs a nullable id with a request.
    /// </summary>
    Task<EmployeeDto> SaveEmployeeAsync(Guid? id, SaveEmployeeRequest request, CancellationToken ct = default);

    /// <summary>Suprime los campos sensibles de un empleado retirado.</summary>
    Task<EmployeeDto> SuppressEmployeeDataAsync(Guid id, CancellationToken ct = default);

    // Novedades (conceptos).
    Task<IReadOnlyList<NoveltyDto>> GetNoveltiesAsync(int year, int month, int half, CancellationToken ct = default);
    Task<NoveltyDto> SaveNoveltyAsync(Guid? id, SaveNoveltyRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain Task with no result.
    /// </summary>
    Task DeleteNoveltyAsync(Guid id, CancellationToken ct = default);

    // Liquidación quincenal.
    Task<PayrollSheetDto> PreviewPayrollAsync(PayrollPeriodRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the same PayrollPeriodRequest as PreviewPayrollAsync and returns the same
    /// PayrollSheetDto shape.
    /// </summary>
    Task<PayrollSheetDto> ApprovePayrollAsync(PayrollPeriodRequest request, CancellationToken ct = default);
    /// <summary>
    /// year is nullable and may be omitted. The result is a list of summaries, not full sheets.
    /// </summary>
    Task<IReadOnlyList<PayrollRunSummaryDto>> GetPayrollRunsAsync(int? year = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the full PayrollSheetDto of one run.
    /// </summary>
    Task<PayrollSheetDto> GetPayrollRunAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Voiding requires a VoidPayrollRequest and returns no value.
    /// </summary>
    Task VoidPayrollRunAsync(Guid id, VoidPayrollRequest request, CancellationToken ct = default);

    // Pagos de nómina (egresos de caja).
    Task<IReadOnlyList<PayrollPaymentDto>> PayPayrollAsync(Guid runId, PayPayrollRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes only the payment id, not the run id.
    /// </summary>
    Task VoidPayrollPaymentAsync(Guid paymentId, CancellationToken ct = default);
    /// <summary>
    /// A payslip is addressed by runId plus lineId, the same pair used by the print and email
    /// calls.
    /// </summary>
    Task<byte[]> GetPayslipPdfAsync(Guid runId, Guid lineId, CancellationToken ct = default);
    Task<PrintDocumentDto> GetPayslipPrintAsync(Guid runId, Guid lineId, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain Task with no result.
    /// </summary>
    Task EmailPayslipAsync(Guid runId, Guid lineId, CancellationToken ct = default);

    // Vacaciones.
    Task<IReadOnlyList<VacationBalanceDto>> GetVacationBalancesAsync(CancellationToken ct = default);

    // Liquidación final de contrato.
    Task<PayrollSheetDto> PreviewTerminationAsync(Guid employeeId, TerminationRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the same TerminationRequest as PreviewTerminationAsync and returns a PayrollSheetDto.
    /// </summary>
    Task<PayrollSheetDto> ApproveTerminationAsync(Guid employeeId, TerminationRequest request, CancellationToken ct = default);

    // Seguridad social mensual.
    Task<SocialSecuritySummaryDto> GetSocialSecurityAsync(int year, int month, CancellationToken ct = default);
    /// <summary>
    /// Returns raw bytes for the same year and month that GetSocialSecurityAsync takes.
    /// </summary>
    Task<byte[]> GetPilaFileAsync(int year, int month, CancellationToken ct = default);

    // Nómina electrónica DIAN.
    Task<PayrollElectronicStatusDto> GetPayrollElectronicStatusAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PayrollElectronicDocDto>> GetPayrollElectronicDocsAsync(int year, int month, CancellationToken ct = default);
    /// <summary>
    /// Generation takes a PayrollMonthRequest and returns a list of documents.
    /// </summary>
    Task<IReadOnlyList<PayrollElectronicDocDto>> GeneratePayrollElectronicAsync(PayrollMonthRequest request, CancellationToken ct = default);
    Task<PayrollElectronicDocDto> RetryPayrollElectronicAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Retry and adjust work on a single document by id. Adjust also needs a PayrollAdjustRequest.
    /// </summary>
    Task<PayrollElectronicDocDto> AdjustPayrollElectronicAsync(Guid id, PayrollAdjustRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns the document's XML as raw bytes.
    /// </summary>
    Task<byte[]> GetPayrollElectronicXmlAsync(Guid id, CancellationToken ct = default);
}
