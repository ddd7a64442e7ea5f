using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>
/// The customer-facing pole display as the classic two-line serial POS display
/// (<see cref="CustomerDisplayConnection.Serial"/>): form feed (0x0C) to clear, then both lines
/// padded to the configured column count.
/// </summary>
public sealed class SerialCustomerDisplay : ICustomerDisplay
{
    private readonly IPeripheralSettingsStore _settings;
    public SerialCustomerDisplay(IPeripheralSettingsStore settings) => _settings = settings;

    public bool IsConfigured => _settings.Current.Display == CustomerDisplayConnection.Serial
                                && !string.IsNullOrWhiteSpace(_settings.Current.DisplayPort);

    public Task ShowAsync(string line1, string line2, CancellationToken ct = default)
    {
        if (!IsConfigured) return Task.CompletedTask;
        var s = _settings.Current;
        try
        {
            // The port is opened on each call and closed on return, so nothing holds it between
            // updates.
            using var port = new System.IO.Ports.SerialPort(s.DisplayPort, s.DisplayBaudRate) { WriteTimeout = 1000 };
            port.Open();
            var cols = Math.Clamp(s.DisplayColumns, 16, 40);
            var bytes = new List<byte> { 0x0C };
            // No line break is sent: each line is cut or padded to cols (16–40), so 20 columns
            // give 40 characters after the form feed.
            bytes.AddRange(System.Text.Encoding.Latin1.GetBytes(Fit(line1, cols) + Fit(line2, cols)));
            port.Write([.. bytes], 0, bytes.Count);
        }
        // The cashbox must never stop because the customer pole is unplugged.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException) { }
        return Task.CompletedTask;
    }

    private static string Fit(string s, int cols) => s.Length >= cols ? s[..cols] : s.PadRight(cols);
}
