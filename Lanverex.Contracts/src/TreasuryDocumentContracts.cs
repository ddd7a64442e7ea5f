/*
 * Defines the data records passed around for treasury documents with their lines, liability
 * balances and void requests, plus a JSON converter that reads decimals from numbers or numeric
 * strings and always writes them without trailing zeros.
 */
using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

public sealed record TreasuryLineDto(string Account, string? AccountName, string? Detail, decimal Amount);

public sealed record TreasuryDocumentDto(
    Guid Id,
    string Number,
    TreasuryKindDto Kind,
    DateTime OccurredUtc,
    string? PartyName,
    string? PartyDocument,
    PayMethod? Method,
    string? Reference,
    string? Note,
    decimal Total,
    string User,
    IReadOnlyList<TreasuryLineDto> Lines,
    DateTime? VoidedUtc,
    string? VoidReason);

public sealed record LiabilityBalanceDto(LiabilityKind Kind, string Name, string Account, decimal Balance);

public sealed record VoidTreasuryRequest(string Reason);

public sealed class TrimmedDecimalConverter : JsonConverter<decimal>
{
    /// <summary>
    /// Dividing by one written with 28 decimal places reduces the scale to the fewest digits
    /// needed, so 2.500 becomes 2.5 while the value is unchanged.
    /// </summary>
    public static decimal Trim(decimal value) => value / 1.0000000000000000000000000000m;

    /// <summary>
    /// A string token is parsed with the invariant culture, so "1,234.50" reads as 1234.5; a string
    /// that fails to parse falls through to GetDecimal.
    /// </summary>
    public override decimal Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
        Trim(reader.TokenType == System.Text.Json.JsonTokenType.String && decimal.TryParse(reader.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : reader.GetDecimal());

    public override void Write(System.Text.Json.Utf8JsonWriter writer, decimal value, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteNumberValue(Trim(value));
}
