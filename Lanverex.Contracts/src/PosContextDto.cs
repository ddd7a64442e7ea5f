namespace Lanverex.Contracts;

/// <summary>
/// Contexto para abrir el mostrador: las cajas ofrecidas (<see cref="Registers"/>), la
/// sesion de caja abierta, el consumidor final y las opciones del dispositivo.
/// </summary>
public sealed record PosContextDto(
    IReadOnlyList<RegisterDto> Registers,
    CashSessionDto Session,
    Guid FinalConsumerId,
    bool HasScaleTickets = false,
    bool CounterSales = true,
    bool AskGuests = false,
    bool GroupSameProducts = true,
    KitchenOutputKind KitchenOutput = KitchenOutputKind.Both,
    Guid? DeviceRegisterId = null,
    bool CanAssignRegister = false,
    bool FixedRegisters = true,
    bool DeviceNeedsRegister = false,
    IReadOnlyList<NamedOption>? Branches = null,
    bool AskCustomer = false,
    string? FixedCustomerName = null);
