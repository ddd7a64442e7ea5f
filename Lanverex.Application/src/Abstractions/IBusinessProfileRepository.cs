/*
 * Contract to read the business profile asynchronously and to add one synchronously.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Application.Abstractions;

/// <summary>Access to the business profile.</summary>
public interface IBusinessProfileRepository
{
    Task<BusinessProfile> GetAsync(CancellationToken ct = default);

    void Add(BusinessProfile profile);
}
