/*
 * Entity record with its Id, plus a save request that carries the same fields except the Id.
 */
namespace Lanverex.Contracts;

public sealed record SocialSecurityEntityDto(Guid Id, SocialEntityKind Kind, string Name, string Nit, string PilaCode, bool IsActive);

public sealed record SaveSocialSecurityEntityRequest(SocialEntityKind Kind, string Name, string Nit, string PilaCode, bool IsActive);
