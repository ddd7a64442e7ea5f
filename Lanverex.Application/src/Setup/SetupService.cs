using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Setup;

/// <summary>
/// Runs first-run setup: business profile, system roles, administrator account and country data.
/// </summary>
public sealed class SetupService
{
    private readonly IUserRepository users;
    private readonly IRoleRepository roles;
    private readonly IBusinessProfileRepository business;
    private readonly IPasswordHasher hasher;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    private readonly IUnitOfWork uow;
    private readonly ReferenceData reference;

    public SetupService(
        IUserRepository users, IRoleRepository roles, IBusinessProfileRepository business,
        IPasswordHasher hasher, IAuditLog audit, IClock clock, IUnitOfWork uow, ReferenceData reference)
    {
        this.users = users;
        this.roles = roles;
        this.business = business;
        this.hasher = hasher;
        this.audit = audit;
        this.clock = clock;
        this.uow = uow;
        this.reference = reference;
    }

    /// <summary>
    /// El sistema cuenta como configurado solo cuando existen el perfil del negocio y al
    /// menos un usuario; si falta alguno, el asistente puede retomarse y terminarse.
    /// </summary>
    public async Task<SetupStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var profile = await business.GetAsync(ct);
        var configured = profile is not null && await users.AnyAsync(ct);

        return new SetupStatusDto(configured, profile?.Name, false, reference.Countries.Options());
    }

    public async Task CompleteAsync(SetupRequest request, CancellationToken ct = default)
    {
        // Only an existing user blocks setup. A profile on its own lets an interrupted run be
        // finished.
        if (await users.AnyAsync(ct))
            throw AppException.Conflict("setup.already_done", "El sistema ya fue configurado.");

        // Valida antes de escribir nada, para no dejar la base a medio configurar.
        User.ValidatePinFormat(request.AdminPin);

        var pack = reference.Countries.Get(request.CountryCode);
        var taxId = pack.TaxIds.NormalizeBusinessTaxId(request.TaxId);
        // A blank or whitespace time zone falls back to the country default.
        var timeZone = string.IsNullOrWhiteSpace(request.TimeZoneId)
            ? pack.Profile.TimeZoneId
            : request.TimeZoneId;

        var profile = await business.GetAsync(ct);
        if (profile is null)
        {
            profile = new BusinessProfile(request.BusinessName, taxId, pack.Code, timeZone);
            business.Add(profile);
        }
        else
            // Ya existe un perfil: el asistente confirma sus datos.
            profile.Update(request.BusinessName, taxId, pack.Code, timeZone);

        // Teléfono y correo del asistente; si no vienen, se conservan los actuales.
        profile.UpdateContact(profile.Address, request.Phone ?? profile.Phone, request.Email ?? profile.Email);

        // Setup always switches terminal approval on, also for a profile that already existed.
        profile.SetTerminalApproval(true);

        // The added roles are saved only further down, and a missing administrator role throws
        // before any save.
        await EnsureSystemRolesAsync(ct);
        var adminRole = await roles.GetByNameAsync("Administrador", ct)
            ?? throw new InvalidOperationException("No se creó el rol administrador.");

        var admin = new User(request.AdminName, adminRole.Id, hasher.Hash(request.AdminPin), hasher.ComputeLookup(request.AdminPin));
        users.Add(admin);

        audit.Add(new AuditEntry(clock.UtcNow, "setup.completed", admin.Id, details: request.BusinessName));
        // One save commits profile, roles, administrator and audit entry together. Country data is
        // seeded afterwards, so if that step fails, the guard above refuses a retry.
        await uow.SaveChangesAsync(ct);
        BusinessTime.Use(profile.TimeZoneId);

        // Siembra los datos propios del país elegido.
        await reference.EnsureCountryDataAsync(pack, ct);
    }

    /// <summary>Completa el contacto del negocio con el del registro, solo si el perfil
    /// aún no tiene correo ni teléfono; nunca pisa lo que ya exista.</summary>
    public async Task FillContactFromRegistrationAsync(
        string? email, string? phone, CancellationToken ct = default)
    {
        // Sin datos de contacto no hay nada que completar.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(phone))
            return;

        var profile = await business.GetAsync(ct);
        // Skipped when either email or phone is already set, so a partial contact is never
        // completed.
        if (profile is null || profile.Email is not null || profile.Phone is not null)
            return;

        try { profile.UpdateContact(profile.Address, phone, email); }  // valida el correo
        catch (DomainException) { return; }  // contacto inválido no bloquea el registro

        await uow.SaveChangesAsync(ct);
    }

    public async Task EnsureSystemRolesAsync(CancellationToken ct = default)
    {
        // Names compare case-insensitively, so an existing role that differs only in case is not
        // duplicated. Nothing is saved here; the caller saves.
        var existing = (await roles.ListAsync(ct)).Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, permissions) in SystemRoles.Defaults)
        {
            if (existing.Contains(name)) continue;

            var role = new Role(name, isSystem: true, permissions);
            // A role missing from the discount table gets the default of that table's value type.
            role.SetMaxDiscount(SystemRoles.DefaultMaxDiscount.GetValueOrDefault(name));
            roles.Add(role);
        }
    }
}
