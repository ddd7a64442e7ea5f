/*
 * Registers one country pack per call as an ICountryPack singleton, and adds the shared
 * CountryRegistry only once.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Lanverex.Countries;

public static class CountryRegistration
{
    public static IServiceCollection AddCountryPack<T>(this IServiceCollection services) where T : class, ICountryPack
    {
        // Plain AddSingleton appends rather than replaces, so each call adds one more pack that
        // the registry's constructor receives.
        services.AddSingleton<ICountryPack, T>();
        services.TryAddSingleton<CountryRegistry>();
        return services;
    }
}
