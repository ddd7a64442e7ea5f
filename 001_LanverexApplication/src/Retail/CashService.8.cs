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
        var business = await dsh.BusinessAsync(ct);
        var allRegisters = await dsa.ListAsync(dsa.Query<CashRegister>().Where(r => r.IsActive && r.DeletedUtc == null).OrderBy(r => r.Code), ct);
        CashRegister? fixedRegister = business.FixedRegisterPerDevice
            ? await DeviceRegisterAsync(actor, ct)
            : null;
        var registers = allRegisters;
        // Fixed-per-device mode overrides the caller's register. Only the device's register is
        // offered and its session is the one looked up.
        if (fixedRegister is not null) { registers = [.. registers.Where(r => r.Id == fixedRegister.Id)]; registerId = fixedRegister.Id; }
        // When fixed-per-device is on but the device isn't authorized for a register,
        // there's no register to operate — don't fall back to some other one.
        if (business.FixedRegisterPerDevice && fixedRegister is null && actor.TerminalId is not null) registerId = null;
        var openSessions = dsa.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open);
        CashSession? openSession;
        if (registerId.HasValue)
        {
            var rid = registerId.Value;
            openSession = await dsa.FirstOrDefaultAsync(openSessions.Where(s => s.RegisterId == rid), ct);
        }
        else
        {
            // With no register in play, resume any session this user left open, whatever its
            // register.
            openSession = await dsa.FirstOrDefaultAsync(openSessions.Where(s => s.OpenedById == actor.UserId), ct);
        }
        var finalConsumer = await dsh.FinalConsumerAsync(ct);
        var branchList = await dsa.ListAsync(dsa.Query<Branch>(), ct);
        var branches = branchList.ToDictionary(b => b.Id, b => b.Name);

        // The device is known but not bound to a register, and the user has no open session, so
        // the screen must ask for a cashier.
        var needsCashier = business.FixedRegisterPerDevice && actor.TerminalId is not null
                           && fixedRegister is null && openSession is null;
        IReadOnlyList<NamedOption>? cashiers = null;
        if (needsCashier || registers.Count == 0)
        {
            var me = await dsa.FirstOrDefaultAsync(dsa.Query<User>().Where(u => u.Id == actor.UserId), ct);
            // If the user record is missing, its branch is null, so no option and no register
            // match.
            cashiers = branchList.Where(b => b.Id == me?.BranchId)
                .OrderBy(b => b.Name)
                .Select(b => new NamedOption(b.Id, b.Name, null))
                .ToList();
            // This can empty the list when none of the registers belong to the user's branch.
            registers = [.. registers.Where(r => r.BranchId == me?.BranchId)];
        }

        // A register whose branch is not found gets a null branch name.
        var registerDtos = registers.Select(r => new RegisterDto(r.Id, r.Code, r.Name, branches.GetValueOrDefault(r.BranchId))).ToList();
        var currentDto = openSession is null ? null : ToDto(openSession, registers);
        var workstation = await dsa.AnyAsync(
            dsa.Query<Lanverex.Domain.Scales.LabelScale>().Where(s => s.IsActive && s.ReceiveTickets && s.Brand != "SAT"), ct);
        // Managers on an unbound device may still pick, even in fixed mode.
        var canSelectCashier = !business.FixedRegisterPerDevice
                               || (fixedRegister is null && actor.TerminalId is not null && actor.Has("stores.manage"));
        var (startingCustomerId, _) = await dsh.StartingCustomerAsync(ct);
        string? startingTabName = null;
        // The name stays null for the final consumer or a customer that is not found.
        if (startingCustomerId != finalConsumer.Id)
        {
            var percha = await dsa.FindAsync<Customer>(startingCustomerId, ct);
            startingTabName = percha?.Name;
        }
        return new PosContextDto(registerDtos, currentDto, finalConsumer.Id, workstation, business.CounterSalesEnabled,
            business.AskGuestsOnOpen, business.GroupSameProducts, business.KitchenOutput,
            fixedRegister?.Id,
            CanSelectCashier: canSelectCashier, FixedPerDevice: business.FixedRegisterPerDevice,
            ShowRegisterSelector: needsCashier,
            CashierOptions: cashiers,
            StartingCustomerAllowed: business.PosCustomer == PosCustomerMode.Starting,
            StartingCustomerName: startingTabName);
    }
}
