/*
 * Holds a settable, nullable reference to the current hardware bridge.
 */
namespace Lanverex.Contracts;
public sealed class HardwareBridgeAccessor {
    public IHardwareBridge? Current { get; set; }
}
