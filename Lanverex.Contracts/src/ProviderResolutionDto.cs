/*
 * Positional record grouping one numbering resolution's kind, prefix, validity dates, From–To
 * range, current number, technical key and loaded flag.
 */
namespace Lanverex.Contracts;

public sealed record ProviderResolutionDto(
    EDocKind Kind,
    string   Prefix,
    string   ResolutionNumber,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    long     From,
    long     To,
    long     Current,
    string   TechnicalKey,
    bool     AlreadyLoaded);
