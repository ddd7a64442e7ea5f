/*
 * Carries a required label and an authorization id that defaults to null.
 */
namespace Lanverex.Contracts;

public sealed record HoldRequest(string Label, Guid? AuthorizationId = null);
