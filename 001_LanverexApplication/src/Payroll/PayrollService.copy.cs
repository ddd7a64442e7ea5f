// Second SaveEntityAsync, moved out of PayrollService.cs and left out of the build: the one built
// stands in PayrollService.10.cs (the SocialSecurityEntity constructor and Update it calls are Domain's).
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    public async Task<SocialSecurityEntityDto> SaveEntityAsync(Actor actor, Guid? id,
        SaveSocialSecurityEntityRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.settings");
        await EnsureSetupAsync(ct);
        SocialSecurityEntity? entity = id.HasValue
            ? await _data.FirstOrDefaultAsync(_data.Query<SocialSecurityEntity>().Where(e => e.Id == id.Value), ct)
            : null;
        // An id that does not match is rejected rather than treated as a request to create.
        if (id.HasValue && entity == null)
        {
            throw AppException.NotFound("entity.not_found", "Entidad no encontrada.");
        }

        try
        {
            if (entity == null)
            {
                entity = new SocialSecurityEntity(r.Kind, r.Name, r.Nit, r.PilaCode, r.IsActive);
                _data.Add(entity);
            }
            else
            {
                entity.Update(r.Kind, r.Name, r.Nit, r.PilaCode);
                // New entities take IsActive through the constructor; existing ones change it
                // through SetActive.
                entity.SetActive(r.IsActive);
            }
        }
        catch (DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        Audit(actor, "payroll.entity", $"{r.Kind} {r.Name}");
        await _uow.SaveChangesAsync(ct);
        return ToDto(entity);
    }
}
