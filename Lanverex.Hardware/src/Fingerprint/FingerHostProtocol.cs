/*
 * Defines one message shape for a line-delimited JSON exchange, plus a source-generated serializer
 * context for it. The context uses web defaults, so property names are camelCase and reading
 * ignores case. Output is unindented, which keeps each message on one line, and properties that
 * hold their default value are left out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Hardware.Fingerprint;

/// <summary>Mensaje intercambiado con el host de huella (JSON por línea).</summary>
public sealed record FingerHostMessage
{
    public const string Capture = "capture";
    public const string Cancel = "cancel";

    public const string Status = "status";
    public const string Ready = "ready";
    public const string Disconnected = "disconnected";
    public const string PlaceFinger = "place";
    public const string LiftFinger = "lift";
    public const string Image = "image";
    public const string Cancelled = "cancelled";
    public const string Error = "error";

    /// <summary>
    /// Defaults to "" rather than null, so an unset Kind is still written as "kind":"". A zero
    /// Width, Height or Dpi and null strings are omitted.
    /// </summary>
    public string Kind { get; init; } = "";
    public string? Message { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Dpi { get; init; }
    public string? Brand { get; init; }
    public string? Pixels { get; init; }
}

/// <summary>Serializador source-generated para el protocolo NDJSON del micro host de huella.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
[JsonSerializable(typeof(FingerHostMessage))]
public sealed partial class FingerHostJson : JsonSerializerContext
{
}
