namespace Lanverex.UI.Pos;

/// <summary>A window of its own for a register's customer display, where the host can open one.</summary>
public interface ICustomerDisplayWindow
{
    bool IsAvailable { get; }
    void Open(Guid registerId);
}
