/*
 * Maps backend operations for label scales, scale tickets, accounting, licensing, system health,
 * owner alerts, campaigns, payroll and privacy onto single HTTP calls, so callers deal with typed
 * DTOs instead of URLs. Each method builds a relative path from ApiBasePath, Pay or a literal
 * "api/v1" prefix, optionally adds a query string, and passes it with the cancellation token to
 * GetAsync for reads, SendAsync for writes, or SendCoreAsync for raw byte downloads. Writes send
 * the request DTO as the body, or null when the route alone carries the command. The members shown
 * hold no state of their own, and each call stands on its own on the client side.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Cliente único del backend.
/// </summary>
public sealed partial class LanverexApiClient
{
    // ============================================================ labelScales

    public Task<IReadOnlyList<LabelScaleRejectedDto>> GetLabelScaleRejectedAsync(Guid scaleId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<LabelScaleRejectedDto>>($"{ApiBasePath}/label-scales/{scaleId}/rejected", ct);

    /// <summary>
    /// A null, empty or whitespace-only number adds no query at all. Any other number is trimmed
    /// and then escaped, so " 42 " becomes ?number=42 and "A/1" becomes ?number=A%2F1 rather than
    /// adding a path segment.
    /// </summary>
    public Task<IReadOnlyList<ScaleTicketDto>> GetPendingScaleTicketsAsync(string? number = null, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ScaleTicketDto>>(
            "api/v1/scale-tickets" + (string.IsNullOrWhiteSpace(number) ? "" : "?number=" + Uri.EscapeDataString(number.Trim())), ct);

    /// <summary>
    /// Posts a null body because the ticket id in the route is the whole command; the ticket DTO
    /// comes back in reply.
    /// </summary>
    public Task<ScaleTicketDto> VoidScaleTicketAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<ScaleTicketDto>(HttpMethod.Post, $"{ApiBasePath}/scale-tickets/{id}/void", null, ct);

    /// <summary>
    /// Attaches a scale ticket to an existing POS draft identified in the route, and returns the
    /// draft rather than the ticket.
    /// </summary>
    public Task<DraftDto> LoadScaleTicketAsync(Guid draftId, LoadScaleTicketRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/scale-ticket", request, ct);

    /// <summary>
    /// Read and write share one route; the PUT below sends the whole FreePriceTaxDto and gets the
    /// same type back.
    /// </summary>
    public Task<FreePriceTaxDto> GetFreePriceTaxAsync(CancellationToken ct = default) =>
        GetAsync<FreePriceTaxDto>("api/v1/label-scales/free-price-tax", ct);

    public Task<FreePriceTaxDto> SaveFreePriceTaxAsync(FreePriceTaxDto request, CancellationToken ct = default) =>
        SendAsync<FreePriceTaxDto>(HttpMethod.Put, "api/v1/label-scales/free-price-tax", request, ct);

    // ============================================================ accounting (plan)

    public Task<IReadOnlyList<LedgerAccountDto>> GetLedgerAccountsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<LedgerAccountDto>>("api/v1/accounting/chart", ct);

    /// <summary>
    /// New accounts are posted to the collection route with no code in the path.
    /// </summary>
    public Task<LedgerAccountDto> CreateLedgerAccountAsync(CreateLedgerAccountRequest request, CancellationToken ct = default) =>
        SendAsync<LedgerAccountDto>(HttpMethod.Post, "api/v1/accounting/chart", request, ct);

    /// <summary>
    /// The code is escaped as one path segment, so a code containing '/' or spaces still addresses
    /// a single account.
    /// </summary>
    public Task<LedgerAccountDto> UpdateLedgerAccountAsync(string code, UpdateLedgerAccountRequest request, CancellationToken ct = default) =>
        SendAsync<LedgerAccountDto>(HttpMethod.Put, $"api/v1/accounting/chart/{Uri.EscapeDataString(code)}", request, ct);

    // ============================================================ accounting & license

    public Task<IReadOnlyList<JournalEntryDto>> GetJournalEntriesAsync(
        DateOnly? from = null, DateOnly? to = null, string? voucher = null, string? account = null, CancellationToken ct = default, string? thirdParty = null)
    {
        // Collects only the filters that were supplied, so a whitespace-only text filter is
        // dropped rather than sent empty.
        var q = new List<string>();
        // The fixed yyyy-MM-dd pattern yields only digits and hyphens, so the dates are not
        // escaped.
        if (from is { } f) q.Add($"from={f:yyyy-MM-dd}");
        if (to is { } t) q.Add($"to={t:yyyy-MM-dd}");
        // Text filters are escaped; a voucher of "FV 10" is sent as voucher=FV%2010.
        if (!string.IsNullOrWhiteSpace(voucher)) q.Add("voucher=" + Uri.EscapeDataString(voucher));
        if (!string.IsNullOrWhiteSpace(account)) q.Add("account=" + Uri.EscapeDataString(account));
        if (!string.IsNullOrWhiteSpace(thirdParty)) q.Add("thirdParty=" + Uri.EscapeDataString(thirdParty));
        // Joins the pairs with '&' and adds '?' only when at least one filter exists. With only
        // voucher and account set, the URL ends in ?voucher=...&account=...; with none set, it is
        // the bare route. Because thirdParty comes after ct in the signature, callers must pass it
        // by name.
        return GetAsync<IReadOnlyList<JournalEntryDto>>("api/v1/accounting/entries" + (q.Count > 0 ? "?" + string.Join('&', q) : ""), ct);
    }

    public Task<AccountingLockDto> GetAccountingLockAsync(CancellationToken ct = default) =>
        GetAsync<AccountingLockDto>("api/v1/accounting/lock", ct);

    /// <summary>
    /// Returns the lock state after the reopen, in the same DTO that GetAccountingLockAsync reads.
    /// </summary>
    public Task<AccountingLockDto> ReopenAccountingAsync(ReopenAccountingRequest request, CancellationToken ct = default) =>
        SendAsync<AccountingLockDto>(HttpMethod.Post, "api/v1/accounting/lock/reopen", request, ct);

    /// <summary>
    /// The year goes into the path as a plain integer.
    /// </summary>
    public Task<YearCloseDto> GetYearCloseAsync(int year, CancellationToken ct = default) =>
        GetAsync<YearCloseDto>($"{ApiBasePath}/accounting/year-close/{year}", ct);

    /// <summary>
    /// Closing and reversing take the same YearCloseRequest and differ only by the /reverse suffix.
    /// </summary>
    public Task<YearCloseDto> CloseYearAsync(YearCloseRequest request, CancellationToken ct = default) =>
        SendAsync<YearCloseDto>(HttpMethod.Post, "api/v1/accounting/year-close", request, ct);

    public Task<YearCloseDto> ReverseYearCloseAsync(YearCloseRequest request, CancellationToken ct = default) =>
        SendAsync<YearCloseDto>(HttpMethod.Post, "api/v1/accounting/year-close/reverse", request, ct);

    public Task<LicenseStatusDto> GetLicenseAsync(CancellationToken ct = default) =>
        GetAsync<LicenseStatusDto>("api/v1/license", ct);

    /// <summary>
    /// Wraps the key in ActivateLicenseRequest, so the body is a JSON object rather than a bare
    /// string.
    /// </summary>
    public Task<LicenseStatusDto> ActivateLicenseAsync(string licenseKey, CancellationToken ct = default) =>
        SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/v1/license/activate", new ActivateLicenseRequest(licenseKey), ct);

    /// <summary>
    /// A null licenseKey is handed to QueryString unchanged under the name "key".
    /// </summary>
    public Task<LicenseRequestCodeDto> GetLicenseRequestCodeAsync(string? licenseKey, CancellationToken ct = default) =>
        GetAsync<LicenseRequestCodeDto>("api/v1/license/request-code" + QueryString(("key", licenseKey)), ct);

    /// <summary>
    /// Wraps the token in LoadLicenseTokenRequest, the same way activation wraps its key.
    /// </summary>
    public Task<LicenseStatusDto> LoadLicenseTokenAsync(string token, CancellationToken ct = default) =>
        SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/v1/license/token", new LoadLicenseTokenRequest(token), ct);

    /// <summary>
    /// The body is null because the route alone names the operation.
    /// </summary>
    public Task<LicenseStatusDto> SyncLicenseAsync(CancellationToken ct = default) =>
        SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/v1/license/sync", null, ct);

    // El certificado se descarga como bytes crudos.
    public async Task<byte[]> GetLicenseCertificateAsync(CancellationToken ct = default)
    {
        // Uses SendCoreAsync instead of GetAsync because the body is read as raw bytes, not parsed
        // as JSON. This call passes authenticated: false.
        using var response = await SendCoreAsync(HttpMethod.Get, "api/v1/license/certificate", null, ct, authenticated: false);
        // The using declaration disposes the response only after the bytes are fully read, so the
        // content stays available until ReadAsByteArrayAsync finishes.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // ============================================================ system (salud)

    public Task<SystemHealthDto> GetHealthAsync(CancellationToken ct = default) =>
        GetAsync<SystemHealthDto>("api/v1/system/health", ct);

    /// <summary>
    /// The body is null; the reply uses the same health DTO that GetHealthAsync reads.
    /// </summary>
    public Task<SystemHealthDto> RunRestoreTestAsync(CancellationToken ct = default) =>
        SendAsync<SystemHealthDto>(HttpMethod.Post, "api/v1/system/health/restore-test", null, ct);

    // ============================================================ messaging (alertas)

    public Task<OwnerAlertsDto> GetOwnerAlertsAsync(CancellationToken ct = default) =>
        GetAsync<OwnerAlertsDto>("api/v1/messaging/owner-alerts", ct);

    /// <summary>
    /// The whole alerts DTO is PUT back, and the same type is returned.
    /// </summary>
    public Task<OwnerAlertsDto> SaveOwnerAlertsAsync(OwnerAlertsDto request, CancellationToken ct = default) =>
        SendAsync<OwnerAlertsDto>(HttpMethod.Put, "api/v1/messaging/owner-alerts", request, ct);

    /// <summary>
    /// The body is null; the outcome comes back as a SendResultDto.
    /// </summary>
    public Task<SendResultDto> TestOwnerAlertsAsync(CancellationToken ct = default) =>
        SendAsync<SendResultDto>(HttpMethod.Post, "api/v1/messaging/owner-alerts/test", null, ct);

    // ============================================================ campaigns (marketing)

    public Task<IReadOnlyList<CampaignDto>> GetCampaignsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CampaignDto>>(
            $"{ApiBasePath}/campaigns", ct);

    /// <summary>
    /// Enum values are interpolated through ToString, which gives their member names, and
    /// recentDays goes out as a plain number. None of these hold reserved characters, so nothing is
    /// escaped. The reply is a single int.
    /// </summary>
    public Task<int> PreviewCampaignAsync(CampaignChannelKind channel, CampaignAudienceKind audience, int recentDays, CancellationToken ct = default) =>
        GetAsync<int>($"{ApiBasePath}/campaigns/preview" +
            $"?channel={channel}&audience={audience}&days={recentDays}", ct);

    /// <summary>
    /// Sending posts the request to the same collection route that GetCampaignsAsync reads.
    /// </summary>
    public Task<CampaignDto> SendCampaignAsync(SendCampaignRequest request, CancellationToken ct = default) =>
        SendAsync<CampaignDto>(HttpMethod.Post, $"{ApiBasePath}/campaigns", request, ct);

    // Descarga de bytes crudos (PDF / XML).
    private async Task<byte[]> BytesAsync(string path, CancellationToken ct)
    {
        // Shared raw-bytes helper for the payslip PDF, PILA file and electronic payroll XML. Like
        // the certificate download, it passes authenticated: false and disposes the response after
        // reading.
        using var response = await SendCoreAsync(HttpMethod.Get, path, null, ct, authenticated: false);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // ============================================================ payroll (nómina)

    public Task<PayrollSettingsDto> GetPayrollSettingsAsync(CancellationToken ct = default) =>
        GetAsync<PayrollSettingsDto>(ApiBasePath + "/payroll/settings", ct);

    /// <summary>
    /// Settings are saved by PUT with the whole DTO; there is no partial update.
    /// </summary>
    public Task<PayrollSettingsDto> SavePayrollSettingsAsync(PayrollSettingsDto s, CancellationToken ct = default) =>
        SendAsync<PayrollSettingsDto>(HttpMethod.Put, ApiBasePath + "/payroll/settings", s, ct);

    public Task<IReadOnlyList<PayrollYearDto>> GetPayrollYearsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PayrollYearDto>>(ApiBasePath + "/payroll/years", ct);

    /// <summary>
    /// The year DTO is PUT to the collection route itself, with no id in the path.
    /// </summary>
    public Task<PayrollYearDto> SavePayrollYearAsync(PayrollYearDto y, CancellationToken ct = default) =>
        SendAsync<PayrollYearDto>(HttpMethod.Put, ApiBasePath + "/payroll/years", y, ct);

    public Task<IReadOnlyList<SocialSecurityEntityDto>> GetSocialSecurityEntitiesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<SocialSecurityEntityDto>>(ApiBasePath + "/payroll/entities", ct);

    /// <summary>
    /// A null id means a new entity and is POSTed to the collection route. Any other id is PUT to
    /// the item route under Pay, and the Guid prints in its hyphenated form, so it needs no
    /// escaping.
    /// </summary>
    public Task<SocialSecurityEntityDto> SaveSocialSecurityEntityAsync(Guid? id, SaveSocialSecurityEntityRequest r, CancellationToken ct = default) =>
        id is null
            ? SendAsync<SocialSecurityEntityDto>(HttpMethod.Post, ApiBasePath + "/payroll/entities", r, ct)
            : SendAsync<SocialSecurityEntityDto>(HttpMethod.Put, $"{Pay}/entities/{id}", r, ct);

    /// <summary>
    /// A false includeRetired is turned into null instead of false, so the retired pair carries a
    /// value only when retired employees are wanted.
    /// </summary>
    public Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(bool includeRetired = false, string? search = null, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<EmployeeDto>>(ApiBasePath + "/payroll/employees" + QueryString(
            ("retired", includeRetired ? true : null),
            ("search", search)), ct);

    /// <summary>
    /// Follows the same split as entities: a null id is POSTed to create, and any other id is PUT
    /// to the item route.
    /// </summary>
    public Task<EmployeeDto> SaveEmployeeAsync(Guid? id, SaveEmployeeRequest r, CancellationToken ct = default) =>
        id is null
            ? SendAsync<EmployeeDto>(HttpMethod.Post, ApiBasePath + "/payroll/employees", r, ct)
            : SendAsync<EmployeeDto>(HttpMethod.Put, $"{Pay}/employees/{id}", r, ct);

    /// <summary>
    /// The body is null; the updated employee DTO is returned.
    /// </summary>
    public Task<EmployeeDto> SuppressEmployeeDataAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<EmployeeDto>(HttpMethod.Post, $"{Pay}/employees/{id}/suppress-personal-data", null, ct);

    /// <summary>
    /// All three are non-nullable ints, so year, month and half are always in the query.
    /// </summary>
    public Task<IReadOnlyList<NoveltyDto>> GetNoveltiesAsync(int year, int month, int half, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<NoveltyDto>>(ApiBasePath + "/payroll/novelties" + QueryString(
            ("year", year), ("month", month), ("half", half)), ct);

    /// <summary>
    /// A null id creates the novelty by POST, and any other id updates it by PUT.
    /// </summary>
    public Task<NoveltyDto> SaveNoveltyAsync(Guid? id, SaveNoveltyRequest r, CancellationToken ct = default) =>
        id is null
            ? SendAsync<NoveltyDto>(HttpMethod.Post, ApiBasePath + "/payroll/novelties", r, ct)
            : SendAsync<NoveltyDto>(HttpMethod.Put, $"{Pay}/novelties/{id}", r, ct);

    /// <summary>
    /// Uses the non-generic SendAsync, so no response body reaches the caller. Voiding runs and
    /// payments and emailing payslips work the same way.
    /// </summary>
    public Task DeleteNoveltyAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"{Pay}/novelties/{id}", null, ct);

    /// <summary>
    /// Preview and approval take the same PayrollPeriodRequest and differ only in route, so one
    /// request object can be previewed and then approved unchanged.
    /// </summary>
    public Task<PayrollSheetDto> PreviewPayrollAsync(PayrollPeriodRequest r, CancellationToken ct = default) =>
        SendAsync<PayrollSheetDto>(HttpMethod.Post, ApiBasePath + "/payroll/preview", r, ct);

    public Task<PayrollSheetDto> ApprovePayrollAsync(PayrollPeriodRequest r, CancellationToken ct = default) =>
        SendAsync<PayrollSheetDto>(HttpMethod.Post, ApiBasePath + "/payroll/runs", r, ct);

    /// <summary>
    /// A null year is passed on to QueryString as null.
    /// </summary>
    public Task<IReadOnlyList<PayrollRunSummaryDto>> GetPayrollRunsAsync(int? year = null, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PayrollRunSummaryDto>>(ApiBasePath + "/payroll/runs" + QueryString(("year", year)), ct);

    /// <summary>
    /// Returns the full sheet for one run, where GetPayrollRunsAsync returns only summaries.
    /// </summary>
    public Task<PayrollSheetDto> GetPayrollRunAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<PayrollSheetDto>($"{Pay}/runs/{id}", ct);

    public Task VoidPayrollRunAsync(Guid id, VoidPayrollRequest r, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{Pay}/runs/{id}/void", r, ct);

    /// <summary>
    /// Paying a run returns a list of payment DTOs, which VoidPayrollPaymentAsync addresses one at
    /// a time by id.
    /// </summary>
    public Task<IReadOnlyList<PayrollPaymentDto>> PayPayrollAsync(Guid runId, PayPayrollRequest r, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<PayrollPaymentDto>>(HttpMethod.Post, $"{Pay}/runs/{runId}/pay", r, ct);

    public Task VoidPayrollPaymentAsync(Guid paymentId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{Pay}/payments/{paymentId}/void", null, ct);

    /// <summary>
    /// The PDF comes back as raw bytes through BytesAsync, while the print route below returns a
    /// JSON PrintDocumentDto.
    /// </summary>
    public Task<byte[]> GetPayslipPdfAsync(Guid runId, Guid lineId, CancellationToken ct = default) =>
        BytesAsync($"{Pay}/runs/{runId}/lines/{lineId}/payslip.pdf", ct);

    public Task<PrintDocumentDto> GetPayslipPrintAsync(Guid runId, Guid lineId, CancellationToken ct = default) =>
        GetAsync<PrintDocumentDto>($"{Pay}/runs/{runId}/lines/{lineId}/payslip/print", ct);

    public Task EmailPayslipAsync(Guid runId, Guid lineId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{Pay}/runs/{runId}/lines/{lineId}/payslip/email", null, ct);

    public Task<IReadOnlyList<VacationBalanceDto>> GetVacationBalancesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<VacationBalanceDto>>(ApiBasePath + "/payroll/vacations", ct);

    /// <summary>
    /// Preview and approval of a termination share TerminationRequest and differ only by the
    /// /preview suffix.
    /// </summary>
    public Task<PayrollSheetDto> PreviewTerminationAsync(Guid employeeId, TerminationRequest r, CancellationToken ct = default) =>
        SendAsync<PayrollSheetDto>(HttpMethod.Post, $"{Pay}/employees/{employeeId}/termination/preview", r, ct);

    public Task<PayrollSheetDto> ApproveTerminationAsync(Guid employeeId, TerminationRequest r, CancellationToken ct = default) =>
        SendAsync<PayrollSheetDto>(HttpMethod.Post, $"{Pay}/employees/{employeeId}/termination", r, ct);

    public Task<SocialSecuritySummaryDto> GetSocialSecurityAsync(int year, int month, CancellationToken ct = default) =>
        GetAsync<SocialSecuritySummaryDto>(ApiBasePath + "/payroll/social-security" + QueryString(("year", year), ("month", month)), ct);

    /// <summary>
    /// Uses the same year and month query as GetSocialSecurityAsync but downloads raw bytes instead
    /// of a DTO.
    /// </summary>
    public Task<byte[]> GetPilaFileAsync(int year, int month, CancellationToken ct = default) =>
        BytesAsync(ApiBasePath + "/payroll/social-security/pila" + QueryString(("year", year), ("month", month)), ct);

    // --- Nómina electrónica ---

    public Task<PayrollElectronicStatusDto> GetPayrollElectronicStatusAsync(CancellationToken ct = default) =>
        GetAsync<PayrollElectronicStatusDto>(ApiBasePath + "/payroll/electronic/status", ct);

    /// <summary>
    /// Lists the documents for one year and month.
    /// </summary>
    public Task<IReadOnlyList<PayrollElectronicDocDto>> GetPayrollElectronicDocsAsync(int year, int month, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PayrollElectronicDocDto>>(ApiBasePath + "/payroll/electronic" + QueryString(("year", year), ("month", month)), ct);

    /// <summary>
    /// Generation returns a list of document DTOs.
    /// </summary>
    public Task<IReadOnlyList<PayrollElectronicDocDto>> GeneratePayrollElectronicAsync(PayrollMonthRequest r, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<PayrollElectronicDocDto>>(HttpMethod.Post, $"{Pay}/electronic/generate", r, ct);

    /// <summary>
    /// Retry sends a null body, while adjust sends a PayrollAdjustRequest; both return the single
    /// document.
    /// </summary>
    public Task<PayrollElectronicDocDto> RetryPayrollElectronicAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<PayrollElectronicDocDto>(HttpMethod.Post, $"{Pay}/electronic/{id}/retry", null, ct);

    public Task<PayrollElectronicDocDto> AdjustPayrollElectronicAsync(Guid id, PayrollAdjustRequest r, CancellationToken ct = default) =>
        SendAsync<PayrollElectronicDocDto>(HttpMethod.Post, $"{Pay}/electronic/{id}/adjust", r, ct);

    /// <summary>
    /// The XML is read as raw bytes through BytesAsync, not parsed.
    /// </summary>
    public Task<byte[]> GetPayrollElectronicXmlAsync(Guid id, CancellationToken ct = default) =>
        BytesAsync($"{Pay}/electronic/{id}/xml", ct);

    // ============================================================ privacy (habeas data)

    public Task<PrivacyOverviewDto> GetPrivacyOverviewAsync(CancellationToken ct = default) =>
        GetAsync<PrivacyOverviewDto>("api/v1/privacy", ct);

    /// <summary>
    /// Adds open=true only when openOnly is set; false sends no filter at all, not open=false.
    /// </summary>
    public Task<IReadOnlyList<DataRequestDto>> GetDataRequestsAsync(bool openOnly, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<DataRequestDto>>("api/v1/privacy/requests" + (openOnly ? "?open=true" : ""), ct);
}
