using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>The peripheral configuration of one cashbox, kept in a small JSON file.</summary>
public sealed class PeripheralSettingsStore : IPeripheralSettingsStore
{
    private readonly string _file;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public PeripheralSettingsStore(string dataDirectory)
    {
        var dir = Path.Combine(dataDirectory, "devices");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "peripherals.json");
        try
        {
            // A missing file or one holding JSON null both start from defaults. Only JsonException
            // is caught; I/O errors still escape the constructor.
            Current = File.Exists(_file)
                ? JsonSerializer.Deserialize<PeripheralSettings>(File.ReadAllText(_file), Json) ?? new PeripheralSettings()
                : new PeripheralSettings();
        }
        catch (JsonException)
        {
            // A file from an older build (or any corruption) must never take the cashbox down
            // for the rest of the day: fall back to the same defaults a fresh install gets.
            Current = new PeripheralSettings();
        }
    }

    public PeripheralSettings Current { get; private set; }

    public async Task SaveAsync(PeripheralSettings settings, CancellationToken ct = default)
    {
        // Current changes only after the write succeeds, so a failed save keeps the previous
        // settings in memory.
        await File.WriteAllTextAsync(_file, JsonSerializer.Serialize(settings, Json), ct);
        Current = settings;
    }
}
