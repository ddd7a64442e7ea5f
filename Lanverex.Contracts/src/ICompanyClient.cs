using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Empresas de esta máquina: lista, alta, cambios, arranque, parada y baja.
/// </summary>
public interface ICompanyClient
{
    /// <summary>Lista de empresas visibles.</summary>
    Task<IReadOnlyList<CompanyEntryDto>> GetCompaniesAsync(CancellationToken ct = default);

    /// <summary>Panel de administración de empresas.</summary>
    Task<CompaniesOverviewDto> GetCompaniesAdminAsync(CancellationToken ct = default);

    /// <summary>Crea una empresa.</summary>
    Task<CompanyAdminDto> CreateCompanyAsync(CreateCompanyRequest request, CancellationToken ct = default);

    /// <summary>Actualiza una empresa por su código.</summary>
    Task<CompanyAdminDto> UpdateCompanyAsync(string code, UpdateCompanyRequest request, CancellationToken ct = default);

    /// <summary>Reanuda el acceso a una empresa parada.</summary>
    Task<CompanyAdminDto> StartCompanyAsync(string code, CancellationToken ct = default);

    /// <summary>Para una empresa.</summary>
    Task<CompanyAdminDto> StopCompanyAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// Da de baja una empresa; exige un código de confirmación.
    /// </summary>
    Task DeleteCompanyAsync(string code, string confirmCode, CancellationToken ct = default);
}
