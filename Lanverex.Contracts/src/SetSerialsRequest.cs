/*
 * Request carrying a list of serials to set, with an optional authorization id.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;

namespace Lanverex.Contracts;

public sealed record SetSerialsRequest(IReadOnlyList<string> Serials, Guid? AuthorizationId = null);
