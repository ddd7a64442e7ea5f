using Lanverex.Domain.Integrations;

namespace Lanverex.Application.Integrations;

/// <summary>
/// Who an integration call acts as, for approval and the change log. An agent
/// call carries the integration and the human behind it &#8212; the human is the
/// default attribution, so the change log answers who asked rather than who
/// held the key.
///
/// Null means no caller: an in-process operation, or anything not derived from
/// a presented credential. Services never inspect transport headers (boundary
/// rule) &#8212; the adapter resolves the credential and passes this through.
/// </summary>
public sealed record IntegrationCaller(Integration Integration, Actor Actor);
