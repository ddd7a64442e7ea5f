/*
 * Declares kitchen output and step enums and a display ad record that targets one product by id
 * and name.
 */
namespace Lanverex.Contracts;

public enum KitchenOutputKind
{
    Printed = 1,
    Screen = 2,
    Both = 3,
}

public enum KitchenStepKind
{
    Received = 1,
    Preparing = 2,
    Ready = 3,
}

public sealed record KitchenDisplayAdDto(Guid Id, KitchenProductAdTarget Target, string Message, string ColorToken, bool IsActive);
public sealed record KitchenProductAdTarget(Guid ProductId, string Name);
