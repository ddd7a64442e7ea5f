/*
 * Social security entity as data; the last three fields default to null.
 */
namespace Lanverex.Contracts;

public sealed record SocialSecurityEntityDto(Guid Id, string Code, string Name, SocialEntityKind Kind, decimal? Adjusted, string? ImplicitUse=null, string? OperatorCode=null, string? OperatorName=null);
