/*
 * Builds the point-of-sale context for the calling user: the registers they may use, the open cash
 * session that applies, branch choices and business-level POS settings. When the business fixes
 * one register per device, the list shrinks to the device's register, and that register's id
 * replaces whatever id the caller asked for. The open session is found by register when an id is
 * known, otherwise by the user who opened it. Branch options are built only when the device still
 * needs a register or no registers remain.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Scales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
    public async Task<PosContextDto> GetPosContextAsync(Actor actor, Guid? registerId, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        var allRegisters = await data.ListAsync(data.Query<CashRegister>().Where(r => r.IsActive && r.DeletedUtc == null).OrderBy(r => r.Code), ct);
        CashRegister? fixedRegister = business.FixedRegisterPerDevice
            ? await DeviceRegisterAsync(actor, ct)
            : null;
        var registers = allRegisters;
        // The requested registerId is overwritten, so a device bound to a register can't open
        // another register's session.
        if (fixedRegister is not null) { registers = [.. registers.Where(r => r.Id == fixedRegister.Id)]; registerId = fixedRegister.Id; }
        // When fixed-per-device is on but the device isn't authorized for a register,
        // there's no register to operate — don't fall back to some other one.
        if (business.FixedRegisterPerDevice && fixedRegister is null && actor.TerminalId is not null) registerId = null;
        var openSessions = data.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open);
        CashSession? openSession;
        // Without a register id, the first open session this user opened is used, whichever
        // register it belongs to.
        if (registerId.HasValue)
        {
            var rid = registerId.Value;
            openSession = await data.FirstOrDefaultAsync(openSessions.Where(s => s.RegisterId == rid), ct);
        }
        else
        {
            openSession = await data.FirstOrDefaultAsync(openSessions.Where(s => s.OpenedById == actor.UserId), ct);
        }
        var finalConsumer = await reference.FinalConsumerAsync(ct);
        var branchList = await data.ListAsync(data.Query<Branch>(), ct);
        var branches = branchList.ToDictionary(b => b.Id, b => b.Name);

        // True only for a terminal under fixed-per-device mode that has no register and no open
        // session found for its user.
        var needsCashier = business.FixedRegisterPerDevice && actor.TerminalId is not null
                           && fixedRegister is null && openSession is null;
        IReadOnlyList<NamedOption>? cashiers = null;
        // When registers is already empty, the register filter changes nothing, but the branch
        // list is still built so the client has options to show.
        if (needsCashier || registers.Count == 0)
        {
            var me = await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == actor.UserId), ct);
            // A user with no branch list (or a missing user record) may use every active branch.
            cashiers = branchList.Where(b => CanUse(me, b))
                .OrderBy(b => b.Name)
                .Select(b => new NamedOption(b.Id, b.Name, null))
                .ToList();
            // This can empty the list when none of the registers belong to the user's branches.
            registers = [.. registers.Where(r => CanUse(me, r))];
        }

        var registerDtos = registers.Select(r => ToDto(r, branches)).ToList();
        var currentDto = openSession is null ? null : ToDto(openSession, registers);
        var workstation = await data.AnyAsync(
            data.Query<Lanverex.Domain.Scales.LabelScale>().Where(s => s.IsActive && s.ReceiveTickets && s.Brand != "SAT"), ct);
        // Without fixed registers anyone may choose; with them, only an actor holding
        // "stores.manage" on an unassigned terminal may.
        var canSelectCashier = !business.FixedRegisterPerDevice
                               || (fixedRegister is null && actor.TerminalId is not null && actor.Has("stores.manage"));
        var (startingCustomerId, _) = await reference.StartingCustomerAsync(ct);
        string? startingTabName = null;
        // A name is sent only when the starting customer differs from the final consumer; a
        // customer record that isn't found leaves it null.
        if (startingCustomerId != finalConsumer.Id)
        {
            var percha = await data.FindAsync<Customer>(startingCustomerId, ct);
            startingTabName = percha?.Name;
        }
        return new PosContextDto(registerDtos, currentDto, finalConsumer.Id, workstation, business.CounterSalesEnabled,
            business.AskGuestsOnOpen, business.GroupSameProducts, (KitchenOutputKind)business.KitchenOutput,
            fixedRegister?.Id,
            CanAssignRegister: canSelectCashier, FixedRegisters: business.FixedRegisterPerDevice,
            DeviceNeedsRegister: needsCashier,
            Branches: cashiers,
            AskCustomer: business.PosCustomer == PosCustomerMode.Ask,
            FixedCustomerName: startingTabName);
    }
}
