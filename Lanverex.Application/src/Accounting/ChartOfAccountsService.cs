using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Catálogo de cuentas y consultas sobre el libro.
/// </summary>
public sealed class ChartOfAccountsService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly LedgerService _ledger;
    private readonly SiteScope _sites;

    public ChartOfAccountsService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, LedgerService ledger, SiteScope sites)
    {
        _data = data;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _ledger = ledger;
        _sites = sites;
    }

    /// <summary>Lista las cuentas ordenadas por código.</summary>
    public async Task<IReadOnlyList<LedgerAccountDto>> ListAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        // An ordinal sort puts each parent before its children, for example "1105" before "110505"
        // and "110505" before "1110".
        return (await _data.ListAsync(_data.Query<LedgerAccount>(), ct)).OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(ToDto).ToList();
    }

    /// <summary>
    /// Crea una cuenta. El código va por pares y la cuenta de un paso superior (su madre, dos
    /// dígitos más corta) tiene que existir; la cuenta nueva hereda la naturaleza de la madre.
    /// Así el árbol se mantiene limpio y un error de dedo no crea una rama perdida.
    /// </summary>
    public async Task<LedgerAccountDto> CreateAsync(Actor actor, CreateLedgerAccountRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var code = LedgerAccount.NormalizeCode(r.Code);
        // Codes come in pairs of digits, at least four. "1105" and "110505" pass; "11050" and "11"
        // are rejected before any database lookup.
        if (code.Length < 4 || code.Length % 2 != 0)
        {
            throw new AppException(AppErrorKind.Validation, "ledger.code_level",
                "El código va por pares de dígitos: cuenta (4), subcuenta (6) o auxiliar (8, 10, 12).");
        }
        // The duplicate check runs before the parent check, so an existing code reports a conflict
        // rather than a parent error.
        if (await _data.AnyAsync(_data.Query<LedgerAccount>().Where(a => a.Code == code), ct))
        {
            throw AppException.Conflict("ledger.code_taken", $"La cuenta {code} ya existe.");
        }
        // The parent is the code without its last two digits, so "110505" hangs from "1105" and
        // "1105" from "11". Only the immediate parent is checked, since that parent was itself
        // created under the same rule.
        var parentCode = code[..^2];
        var parent = await _data.FirstOrDefaultAsync(_data.Query<LedgerAccount>().Where(a => a.Code == parentCode), ct)
            ?? throw new AppException(AppErrorKind.Validation, "ledger.parent",
                $"Primero debe existir la cuenta {parentCode}, de la que cuelga {code}.");

        LedgerAccount account;
        try
        {
            account = new LedgerAccount(code, r.Name, parent.Nature, isSystem: false);
            // The constructor leaves the active and third-party flags to Update. A new account is
            // always created active. Name validation from either call surfaces as a validation
            // error, not a domain exception.
            account.Update(r.Name, true, r.RequiresThirdParty);
        }
        catch (Domain.Common.DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }
        _data.Add(account);
        _audit.Add(new AuditEntry(_clock.UtcNow, "accounting.account_created", actor.UserId, null, actor.Terminal, $"{code} {account.Name}"));
        await _uow.SaveChangesAsync(ct);
        return ToDto(account);
    }

    /// <summary>
    /// Renombra o inactiva una cuenta y su obligación de tercero. La naturaleza y el código no
    /// se tocan.
    /// </summary>
    public async Task<LedgerAccountDto> UpdateAsync(Actor actor, string code, UpdateLedgerAccountRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var clean = LedgerAccount.NormalizeCode(code);
        var account = await _data.FirstOrDefaultAsync(_data.Query<LedgerAccount>().Where(a => a.Code == clean), ct)
            ?? throw AppException.NotFound("ledger.not_found", "Cuenta no encontrada.");
        try
        {
            account.Update(r.Name, r.IsActive, r.RequiresThirdParty);
        }
        catch (Domain.Common.DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }
        // Inactive accounts are marked in the audit text so the change is visible.
        _audit.Add(new AuditEntry(_clock.UtcNow, "accounting.account_updated", actor.UserId, null, actor.Terminal, $"{account.Code} {account.Name}" + (account.IsActive ? "" : " (inactiva)")));
        await _uow.SaveChangesAsync(ct);
        return ToDto(account);
    }

    /// <summary>
    /// Consulta el libro, acotado a las sucursales permitidas al usuario, con los 500 asientos
    /// más recientes; cada renglón lleva el nombre de su cuenta.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryDto>> EntriesAsync(Actor actor, DateOnly? from, DateOnly? to, string? voucher, string? account, CancellationToken ct = default, string? thirdParty = null, Guid? branchId = null)
    {
        actor.Require("reports.view");
        IQueryable<JournalEntry> q = _data.Query<JournalEntry>();
        var mine = await _sites.AllowedBranchesAsync(actor, ct);
        if (mine is not null)
        {
            // A null set means the user is not restricted to branches. Otherwise an entry shows
            // only if at least one of its lines belongs to an allowed branch, so entries whose
            // lines all lack a branch are hidden.
            q = q.Where(e => e.Lines.Any(l => l.BranchId != null && mine.Contains(l.BranchId.Value)));
        }
        // Al mirar una sucursal: solo sus asientos, y solo si la sucursal es suya.
        if (branchId.HasValue)
        {
            var branch = branchId.Value;
            // The branch must belong to the user before it narrows the query. This applies even to
            // users with no branch restriction.
            await _sites.RequireBranchAsync(actor, branch, ct);
            q = q.Where(e => e.Lines.Any(l => l.BranchId == branch));
        }
        // Both date bounds are inclusive, and either may be left open.
        if (from is not null) { q = q.Where(e => e.Date >= from); }
        if (to is not null) { q = q.Where(e => e.Date <= to); }
        if (!string.IsNullOrWhiteSpace(voucher))
        {
            // Vouchers are upper-cased and matched as a substring, so "a-12" finds "FA-120".
            var v = voucher.Trim().ToUpperInvariant();
            q = q.Where(e => e.Voucher.Contains(v));
        }
        if (!string.IsNullOrWhiteSpace(account))
        {
            var c = LedgerAccount.NormalizeCode(account);
            // Un código se busca por prefijo (todo lo que cuelga de él).
            q = SqlText.IsDigits(c)
                ? q.Where(e => e.Lines.Any(l => SqlText.Binary(l.Account).StartsWith(c)))
                : q.Where(e => e.Lines.Any(l => l.Account.StartsWith(c)));
        }
        if (!string.IsNullOrWhiteSpace(thirdParty))
        {
            // El tercero se puede escribir como «900123456-7» o como «900123456»: se mira que su
            // número esté contenido, o que el nombre contenga el texto.
            var who = thirdParty.Trim().ToUpperInvariant();
            // Separators are stripped, so "900123456-7" becomes "9001234567". With no digits at
            // all, only the name is compared.
            var digits = new string(who.Where(char.IsAsciiDigit).ToArray());
            q = q.Where(e => e.Lines.Any(l => (digits.Length > 0 && l.ThirdPartyId != null && l.ThirdPartyId.Contains(digits)) ||
                (l.ThirdPartyName != null && l.ThirdPartyName.ToUpper().Contains(who))));
        }
        // Newest first, with PostedUtc breaking ties within a day. Anything past 500 entries is
        // dropped silently.
        var rows = await _data.ListAsync(q.OrderByDescending(e => e.Date).ThenByDescending(e => e.PostedUtc).Take(500), ct);
        var accounts = await _data.ListAsync(_data.Query<LedgerAccount>().Select(a => new { Code = a.Code, Name = a.Name }), ct);
        // Codes are unique because of the check in CreateAsync. A line whose account is no longer
        // in the catalogue gets a null name instead of failing.
        var names = accounts.ToDictionary(a => a.Code, a => a.Name);
        return rows.Select(e =>
        {
            return new JournalEntryDto(e.Id, e.Date, e.PostedUtc, SourceName(e.Source), e.Voucher, e.Description, e.Total,
                e.Lines.OrderBy(l => l.LineNo).Select(l => new JournalLineDto(
                    l.LineNo, l.Account, names.GetValueOrDefault(l.Account), l.ThirdPartyId, l.ThirdPartyName, l.Detail, l.Debit, l.Credit)).ToList());
        }).ToList();
    }

    /// <summary>Hasta dónde está cerrado el libro.</summary>
    public async Task<AccountingLockDto> LockAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        return new AccountingLockDto(await _ledger.ClosedThroughAsync(ct));
    }

    /// <summary>Reabre el libro desde una fecha.</summary>
    public async Task<AccountingLockDto> ReopenAsync(Actor actor, ReopenAccountingRequest r, CancellationToken ct = default)
    {
        var newLock = await _ledger.ReopenAsync(actor, r.From, ct);
        return new AccountingLockDto(newLock);
    }

    /// <summary>Descripción en español de cada origen de los asientos, para consultarlos.</summary>
    public static string SourceName(LedgerSource s) => s switch
    {
        LedgerSource.Sale => "Venta",
        LedgerSource.SaleReturn => "Devolución de venta",
        LedgerSource.Purchase => "Compra",
        LedgerSource.PurchaseReturn => "Devolución o nota crédito de compra",
        LedgerSource.PurchaseCorrection => "Corrección de compra",
        LedgerSource.CashClose => "Cierre de caja",
        LedgerSource.CashReceipt => "Abono de cliente",
        LedgerSource.SupplierPayment => "Pago a proveedor",
        LedgerSource.ManualDebt => "Deuda manual",
        LedgerSource.CashMovement => "Movimiento de caja",
        LedgerSource.Layaway => "Apartado",
        LedgerSource.GiftCard => "Tarjeta regalo o bono",
        LedgerSource.InventoryAdjustment => "Ajuste de inventario",
        LedgerSource.InventoryVoucher => "Ingreso o egreso de mercancía",
        LedgerSource.Production => "Producción",
        LedgerSource.InitialStock => "Inventario inicial",
        LedgerSource.Payroll => "Nómina",
        LedgerSource.PayrollPayment => "Pago de nómina",
        LedgerSource.Advance => "Anticipo",
        LedgerSource.AdvanceApplication => "Cruce de anticipo",
        LedgerSource.YearClose => "Cierre anual",
        LedgerSource.LoyaltyPoints => "Puntos de clientes",
        LedgerSource.Treasury => "Tesorería",
        _ => s.ToString(),
    };
    /// <summary>
    /// The level is reported as the code length: 4, 6, 8 and so on.
    /// </summary>
    private static LedgerAccountDto ToDto(LedgerAccount a) => new(a.Code, a.Name, (AccountNatureType)a.Nature, a.Code.Length, a.AllowsPosting, a.IsActive, a.RequiresThirdParty, a.IsSystem, a.Id);
}
