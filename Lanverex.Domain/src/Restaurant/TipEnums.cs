namespace Lanverex.Domain.Restaurant;

public enum WaiterMode
{
    Off = 0,
    Optional = 1,
    Required = 2,
}

public enum TipSplitMode
{
    /// <summary>Each waiter keeps the tip of the sales they were assigned.</summary>
    PerWaiter = 0,
    /// <summary>Pooled and shared among a shift's waiters.</summary>
    Pool = 1,
}
