namespace Lanverex.Contracts;

/// <summary>
/// One company entry: its code, its name, the port it is served on, whether
/// it is running and whether it is the current one.
/// </summary>
public sealed record CompanyEntryDto(string Code, string Name, int Port,
    bool Running, bool Current);

/// <summary>
/// One company as the administration screen sees it: identity, database and
/// port, whether it is the main one, whether it is running or stopped,
/// whether it has a scale, and any problem reported for it.
/// </summary>
public sealed record CompanyAdminDto(
    string Code,
    string Name,
    string Database,
    int Port,
    bool Main,
    bool Running,
    bool Stopped,
    bool Scales,
    string? Problem,
    DateTime? CreatedUtc);

/// <summary>
/// The companies known to the install, with the details of each.
/// </summary>
/// <remarks>
/// <see cref="CanManage"/> tells whether companies can be managed from here;
/// when they cannot, <see cref="Reason"/> says why.
/// </remarks>
public sealed record CompaniesOverviewDto(
    IReadOnlyList<CompanyAdminDto> Companies,
    bool CanManage,
    string? Reason);

/// <summary>
/// What to create: the code and name of the new company, and whether to copy
/// the current one.
/// </summary>
public sealed record CreateCompanyRequest(string Code, string Name, bool CopyCurrent);

/// <summary>
/// The fields of a company that can be changed: its name and whether it has
/// a scale.
/// </summary>
public sealed record UpdateCompanyRequest(string Name, bool Scales);
