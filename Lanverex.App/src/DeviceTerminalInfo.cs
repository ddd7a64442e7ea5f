using Lanverex.Contracts;

namespace Lanverex.App;

/// <summary>Identifies this installation to the server: its name and whether it takes orders or charges.</summary>
public sealed class DeviceTerminalInfo : ITerminalInfo
{
    private const string OrderTakerKey = "nx.orderTaker";

    public string TerminalName => DeviceInfo.Current.Name;

    // A privileged server window must not report "desktop", or its first sale would arrive as a web device and be blocked.
    public string Platform => DeviceInfo.Current.Platform + " " + DeviceInfo.Current.VersionString;

    public bool OrderTaker
    {
        get
        {
            // The toggle on this login screen wins once used; until then the installer's choice is what the client reports.
            return Preferences.Default.ContainsKey(OrderTakerKey)
                ? Preferences.Default.Get(OrderTakerKey, false)
                : InstalledClientConfig.Read()?.OrderTaker ?? false;
        }
    }

    public void RememberOrderTaker(bool orderTaker) => Preferences.Default.Set(OrderTakerKey, orderTaker);
}
