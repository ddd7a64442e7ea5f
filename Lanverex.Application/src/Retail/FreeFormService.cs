/*
 * Manages the authorised ranges of pre-printed control numbers: listing live ranges and creating
 * or updating one. Both paths require the settings.manage permission and attach register names
 * through ToDto. Saving checks the optional register, applies the change, rejects overlap with
 * another live range of the same prefix, records an audit entry and commits once through the unit
 * of work.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Retail;

/// <summary>Free‑form (handwritten) invoices: the authorised ranges of pre‑printed control numbers, optionally assigned to a register.</summary>
public sealed class FreeFormService(IDataStore data, IUnitOfWork uow, IClock clock, IAuditLog audit)
{
    private readonly IDataStore db = data;
    private readonly IUnitOfWork uow = uow;
    private readonly IClock clock = clock;
    private readonly IAuditLog audit = audit;

    public async Task<IReadOnlyList<ControlNumberRangeDto>> ListAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // Soft-deleted ranges are excluded, and ordering by prefix then starting number keeps each
        // prefix's ranges in numeric sequence.
        var ranges = await db.ListAsync(db.Query<ControlNumberRange>().Where(r => r.DeletedUtc == null)
            .OrderBy(r => r.Prefix).ThenBy(r => r.FromNumber), ct);
        // All register names are loaded once into a dictionary so each range's name is a lookup; a
        // range with no register, or one missing from the dictionary, gets a null name.
        var registers = (await db.ListAsync(db.Query<CashRegister>().Select(r => new { r.Id, r.Name }), ct))
            .ToDictionary(r => r.Id, r => r.Name);
        return ranges.Select(r => ToDto(r, r.RegisterId is { } id ? registers.GetValueOrDefault(id) : null)).ToList();
    }

    /// <summary>Create (no id) or update (with id) a range of pre‑printed numbers. Ranges for the same prefix may not overlap.</summary>
    public async Task<ControlNumberRangeDto> SaveAsync(Actor actor, Guid? id, SaveControlNumberRangeRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        string? registerName = null;
        // The register is checked before the range is touched, so an unknown register id fails
        // with not-found and nothing is changed.
        if (r.RegisterId is { } registerId)
            registerName = await db.FirstOrDefaultAsync(db.Query<CashRegister>().Where(c => c.Id == registerId).Select(c => c.Name), ct)
                ?? throw AppException.NotFound("register.not_found", "La caja no existe.");

        ControlNumberRange range;
        if (id is { } existingId)
        {
            range = await db.FirstOrDefaultAsync(db.Query<ControlNumberRange>().Where(x => x.Id == existingId && x.DeletedUtc == null), ct)
                ?? throw AppException.NotFound("free_form.not_found", "El lote no existe.");
            range.Update(r.Prefix, r.From, r.To, r.PrinterName, r.PrinterTaxId, r.Authorization, r.AuthorizationDate, r.RegisterId, r.IsActive);
        }
        else
        {
            range = new ControlNumberRange(r.Prefix, r.From, r.To, r.PrinterName, r.PrinterTaxId, r.Authorization, r.AuthorizationDate, r.RegisterId);
            db.Add(range);
        }

        // No two ranges of the same prefix may overlap — a number must identify exactly one printed sheet.
        var prefix = range.Prefix;
        // Closed-interval test: ranges [a,b] and [c,d] intersect when a <= d and c <= b. With an
        // existing 100–200, a new 150–300 conflicts (100 <= 300, 150 <= 200) while 201–300 does
        // not (201 <= 200 fails). Excluding the range's own id keeps an update from colliding with
        // its stored row.
        if (await db.AnyAsync(db.Query<ControlNumberRange>()
                .Where(x => x.Id != range.Id && x.DeletedUtc == null && x.Prefix == prefix && x.FromNumber <= range.ToNumber && range.FromNumber <= x.ToNumber), ct))
            throw AppException.Conflict("free_form.overlap", $"Otro lote ya tiene números de control entre {range.Format(range.FromNumber)} y {range.Format(range.ToNumber)}.");

        // The audit entry is added only once the overlap check has passed, and a conflict throws
        // before SaveChangesAsync, so nothing is saved.
        audit.Add(new AuditEntry(clock.UtcNow, "free_form.range", actor.UserId, null, actor.Terminal,
            $"Formas libres {range.Format(range.FromNumber)} a {range.Format(range.ToNumber)} de {range.PrinterName}{(registerName is null ? "" : " para " + registerName)}"));
        await uow.SaveChangesAsync(ct);
        return ToDto(range, registerName);
    }

    private static ControlNumberRangeDto ToDto(ControlNumberRange r, string? registerName) => new(
        r.Id, r.Prefix, r.FromNumber, r.ToNumber, r.NextNumber, r.Remaining,
        r.PrinterName, r.PrinterTaxId, r.Authorization, r.AuthorizationDate, r.RegisterId, registerName, r.IsActive);
}
